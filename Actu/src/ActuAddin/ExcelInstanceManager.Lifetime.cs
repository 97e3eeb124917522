using Microsoft.Office.Interop.Excel;

namespace ActuAddin
{
    internal partial class ExcelInstanceManager
    {
        internal void AttachInstance(Application excelApp)
        {
            _instances[excelApp] = new ExcelInstanceHandler(excelApp, OnInstanceEmpty, _onAllWorkbooksClosed);
        }

        /// <summary>
        /// Drops and disposes the handler of an instance whose last workbook has closed.
        /// </summary>
        private void OnInstanceEmpty(Application excelApp)
        {
            if (_instances.TryGetValue(excelApp, out var handler))
            {
                _instances.Remove(excelApp);
                handler.Dispose();
                _logger.Info("Excel instance detached");
            }
        }
    }
}
