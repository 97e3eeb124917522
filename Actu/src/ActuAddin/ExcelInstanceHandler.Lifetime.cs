/*
 * Builds the handler for one Excel instance. The constructor stores the callbacks, copies the
 * workbooks already open into a set, and then subscribes to the instance's events. WorkbookOpen
 * and NewWorkbook share one handler. Dispose removes the same three handlers and empties the set.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActuAddin
{
    internal partial class ExcelInstanceHandler
    {
        /// <summary>
        /// Tracks the workbooks already open and follows the instance's open, new and close events.
        /// </summary>
        internal ExcelInstanceHandler(Application excelApp, Action<Application> onInstanceEmpty, Action onAllWorkbooksClosed)
        {
            _excelApp = excelApp;
            _onInstanceEmpty = onInstanceEmpty;
            _onAllWorkbooksClosed = onAllWorkbooksClosed;
            _workbooks = new HashSet<Workbook>(_excelApp.Workbooks.Cast<Workbook>());
            _excelApp.WorkbookOpen += OnWorkbookOpen;
            _excelApp.NewWorkbook += OnWorkbookOpen;
            _excelApp.WorkbookBeforeClose += OnWorkbookBeforeClose;
            _logger.Info($"Excel instance attached - Total workbooks count : {_workbooks.Count}");
        }

        public void Dispose()
        {
            // Unsubscribing here means a handler the manager has already dropped from its map gets
            // no more workbook events from this instance.
            _excelApp.WorkbookOpen -= OnWorkbookOpen;
            _excelApp.NewWorkbook -= OnWorkbookOpen;
            _excelApp.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            _workbooks.Clear();
        }
    }
}
