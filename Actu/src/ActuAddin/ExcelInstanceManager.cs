/*
 * Tracks handlers per Excel Application in a dictionary keyed by the Application object. The
 * constructor stores the all-closed callback, then walks the enumerated instances and passes each
 * one not yet a key to AttachInstance.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using log4net;
using System;
using System.Collections.Generic;

namespace ActuAddin
{
    internal partial class ExcelInstanceManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ExcelInstanceManager));
        private readonly Action _onAllWorkbooksClosed;
        private readonly IDictionary<Application, ExcelInstanceHandler> _instances = new Dictionary<Application, ExcelInstanceHandler>();

        internal ExcelInstanceManager(Action onAllWorkbooksClosed)
        {
            _onAllWorkbooksClosed = onAllWorkbooksClosed;
            AttachToExistingInstances();
        }

        internal void AttachToExistingInstances()
        {
            foreach (Application excelApp in GetRunningExcelInstances())
            {
                if (!_instances.ContainsKey(excelApp))
                {
                    AttachInstance(excelApp);
                }
            }
        }

        /// <summary>
        /// Yields only the Application hosting this add-in, taken from ExcelDnaUtil, so the attach
        /// loop runs at most once per call.
        /// </summary>
        internal IEnumerable<Application> GetRunningExcelInstances()
        {
            var excelApp = (Application)ExcelDnaUtil.Application;
            yield return excelApp;
        }
    }
}
