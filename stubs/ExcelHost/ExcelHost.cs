// Stand-in for Excel, the host program: it does Excel's part and no more. It sets the .xll path and the
// Application, constructs the add-in, calls AutoOpen, opens a workbook, evaluates the formulas given on
// its command line, prints each result, closes the workbook (which fires WorkbookBeforeClose) and exits.
using ExcelDna.Integration;
using ExcelDna.Registration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ExcelHost
{
    /// <summary>
    /// Excel's Application, Workbooks and Workbook objects. The add-in declares them as embedded
    /// interop types, which no other assembly can name, so they are implemented at run time.
    /// </summary>
    public class HostObject : DispatchProxy
    {
        private readonly Dictionary<string, Delegate> _events = new Dictionary<string, Delegate>();
        private readonly List<object> _workbooks = new List<object>();
        private object _workbooksObject;

        private static T Create<T>(string interopName) where T : class
        {
            var type = typeof(Actu.AddIn).Assembly.GetType("Microsoft.Office.Interop.Excel." + interopName);
            var create = typeof(DispatchProxy).GetMethod("Create").MakeGenericMethod(type, typeof(HostObject));
            return (T)create.Invoke(null, null);
        }

        public static HostObject CreateApplication()
        {
            var app = Create<HostObject>("Application");
            app._workbooksObject = Create<HostObject>("Workbooks");
            return app;
        }

        /// <summary>
        /// Only the Workbooks getter, enumeration and event add/remove do anything in this stub.
        /// Every other member does nothing and returns null, unlike Excel's objects, which carry
        /// many more members.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (name == "get_Workbooks") return _workbooksObject;
            if (name == "GetEnumerator") return _workbooks.GetEnumerator();
            if (name.StartsWith("add_"))
                _events[name.Substring(4)] = Delegate.Combine(Event(name.Substring(4)), (Delegate)args[0]);
            else if (name.StartsWith("remove_"))
                _events[name.Substring(7)] = Delegate.Remove(Event(name.Substring(7)), (Delegate)args[0]);
            return null;
        }

        private Delegate Event(string name) => _events.TryGetValue(name, out var handler) ? handler : null;

        private List<object> Books => ((HostObject)_workbooksObject)._workbooks;

        public object Open(bool isNew = false)
        {
            var wb = Create<object>("Workbook");
            Books.Add(wb);
            Event(isNew ? "NewWorkbook" : "WorkbookOpen")?.DynamicInvoke(wb);
            return wb;
        }

        /// <summary>The save prompt comes after WorkbookBeforeClose; the user may cancel the close there.</summary>
        public void Close(object wb, bool cancelAtSavePrompt = false)
        {
            var args = new object[] { wb, false };
            Event("WorkbookBeforeClose")?.DynamicInvoke(args);
            if (!(bool)args[1] && !cancelAtSavePrompt) Books.Remove(wb);
            ExcelAsyncUtil.RunQueuedMacros();
        }

        /// <summary>Starts the add-in as Excel loads an .xll.</summary>
        public static Actu.AddIn Start(HostObject app)
        {
            ExcelDnaUtil.XllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Actu.xll");
            ExcelDnaUtil.Application = app;
            var addIn = new Actu.AddIn();
            addIn.AutoOpen();
            return addIn;
        }
    }

    public static class Program
    {
        public static int Main(string[] formulas)
        {
            var app = HostObject.CreateApplication();
            HostObject.Start(app);
            var wb = app.Open();
            foreach (var formula in formulas)
                Console.WriteLine(formula + " = " + Show(Evaluate(formula)));
            app.Close(wb);
            return 0;
        }

        /// <summary>Evaluates name(arg, ...), English syntax; recalculates once the async calls are done.</summary>
        public static object Evaluate(string formula)
        {
            // Only a single call of the form name(arg, ...) is recognised. Anything else gives the
            // text "#NAME?", unlike Excel, which evaluates whole formula expressions.
            var match = Regex.Match(formula.Trim(), @"^=?(\w+)\((.*)\)$", RegexOptions.Singleline);
            if (!match.Success) return "#NAME?";
            var args = SplitArgs(match.Groups[2].Value).Select(ParseValue).ToArray();
            var result = ExcelRegistration.Call(match.Groups[1].Value, args);
            if (result is string s && s == "Calcul en cours...")
            {
                ExcelAsyncUtil.WaitPending();
                result = ExcelRegistration.Call(match.Groups[1].Value, args);
            }
            return result;
        }

        private static IEnumerable<string> SplitArgs(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int k = 0; k < text.Length; k++)
            {
                char c = text[k];
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '{') depth++;
                else if (!quoted && c == '}') depth--;
                else if (!quoted && depth == 0 && c == ',')
                {
                    parts.Add(text.Substring(start, k - start));
                    start = k + 1;
                }
            }
            if (text.Trim().Length > 0) parts.Add(text.Substring(start));
            return parts;
        }

        private static object ParseValue(string text)
        {
            text = text.Trim();
            if (text.StartsWith("\"")) return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (text.StartsWith("{"))
            {
                var rows = text.Substring(1, text.Length - 2).Split(';').Select(r => SplitArgs(r).Select(ParseValue).ToArray()).ToArray();
                // Rows shorter than the longest are padded with ExcelEmpty here, whereas Excel
                // refuses an array constant whose rows differ in length.
                var array = new object[rows.Length, rows.Max(r => r.Length)];
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < array.GetLength(1); c++)
                        array[r, c] = c < rows[r].Length ? rows[r][c] : ExcelEmpty.Value;
                return array;
            }
            if (text.Length == 0) return ExcelEmpty.Value;
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string Show(object value)
        {
            switch (value)
            {
                case object[,] m:
                    return string.Join("; ", Enumerable.Range(0, m.GetLength(0)).Select(r =>
                        string.Join(", ", Enumerable.Range(0, m.GetLength(1)).Select(c => Show(m[r, c])))));
                case object[] v:
                    return "{" + string.Join(", ", v.Select(Show)) + "}";
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case null:
                    return "";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
