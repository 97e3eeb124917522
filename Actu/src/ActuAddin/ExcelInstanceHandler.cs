using ExcelDna.Integration;
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActuAddin
{
    internal partial class ExcelInstanceHandler : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ExcelInstanceHandler));
        private readonly Application _excelApp;
        private readonly HashSet<Workbook> _workbooks;
        private readonly Action<Application> _onInstanceEmpty;
        private readonly Action _onAllWorkbooksClosed;

        internal void OnWorkbookOpen(Workbook wb)
        {
            // Duplicate open events are ignored, so the logged count stays unchanged.
            if (!_workbooks.Contains(wb))
            {
                _workbooks.Add(wb);
                _logger.Info($"Excel workbook added to cache - Total workbooks count : {_workbooks.Count}");
            }
        }

        /// <summary>
        /// Fires before Excel commits the close; cancel is left untouched. The user may still
        /// cancel at the save prompt, so the cache is updated once Excel is ready again, and only
        /// if the workbook is gone. An unknown workbook still triggers the empty check below.
        /// </summary>
        internal void OnWorkbookBeforeClose(Workbook wb, ref bool cancel)
        {
            _logger.Info("WorkbookBeforeClose event fired");
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                if (_excelApp.Workbooks.Cast<Workbook>().Contains(wb))
                    return;
                if (_workbooks.Remove(wb))
                {
                    _logger.Info($"Excel workbook removed from cache - Total workbooks count : {_workbooks.Count}");
                }
                // Runs on every close while the set is empty, so both callbacks can fire repeatedly if
                // untracked workbooks keep closing.
                if (!_workbooks.Any())
                {
                    _logger.Info("All Excel workbooks closed.");
                    // Add-in callback runs before the instance is reported empty.
                    _onAllWorkbooksClosed?.Invoke();
                    _onInstanceEmpty?.Invoke(_excelApp);
                }
            });
        }
    }
}
