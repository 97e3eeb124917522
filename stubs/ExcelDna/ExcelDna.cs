// Stand-in for Excel-DNA (ExcelDna.Integration, ExcelDna.Registration, ExcelDna.IntelliSense), which
// no registry serves: only the members the add-in calls, doing their work for the Excel host stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Category { get; set; }
        public string Description { get; set; }
        public bool ExplicitRegistration { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Description { get; set; }
    }

    public static class ExcelDnaUtil
    {
        /// <summary>Path of the loaded .xll, set by the host.</summary>
        public static string XllPath { get; set; }
        /// <summary>The host's Application object, set by the host.</summary>
        public static object Application { get; set; }
    }

    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
    }

    public delegate object ExcelFunc();

    public delegate void ExcelAction();

    public static class ExcelAsyncUtil
    {
        private static readonly Dictionary<string, Task<object>> _tasks = new Dictionary<string, Task<object>>();

        /// <summary>
        /// Runs the function on a worker thread: #N/A while it runs, its result once done
        /// (the call is keyed by the caller's name and parameters).
        /// </summary>
        public static object Run(string callerFunctionName, object callerParameters, ExcelFunc runFunc)
        {
            var key = callerFunctionName + "|" + string.Join("|", (callerParameters as object[] ?? new[] { callerParameters }).Select(Key));
            lock (_tasks)
            {
                if (!_tasks.TryGetValue(key, out var task))
                {
                    _tasks[key] = Task.Run(() => runFunc());
                    return ExcelError.ExcelErrorNA;
                }
                if (!task.IsCompleted)
                    return ExcelError.ExcelErrorNA;
                _tasks.Remove(key);
                return task.Result;
            }
        }

        private static readonly Queue<ExcelAction> _macros = new Queue<ExcelAction>();

        /// <summary>Runs the action once Excel is ready again (when the host calls RunQueuedMacros).</summary>
        public static void QueueAsMacro(ExcelAction action)
        {
            lock (_macros) _macros.Enqueue(action);
        }

        public static void RunQueuedMacros()
        {
            while (true)
            {
                ExcelAction action;
                lock (_macros)
                {
                    if (_macros.Count == 0) return;
                    action = _macros.Dequeue();
                }
                action();
            }
        }

        /// <summary>A parameter's part of the key; an array (a range) counts by its size and values.</summary>
        private static string Key(object parameter) => parameter is Array array
            ? string.Join("x", Enumerable.Range(0, array.Rank).Select(array.GetLength)) + "{" + string.Join("|", array.Cast<object>().Select(Key)) + "}"
            : parameter?.ToString();

        /// <summary>Lets the host wait for the running calls before it recalculates, as Excel does.</summary>
        public static void WaitPending()
        {
            Task[] pending;
            lock (_tasks) pending = _tasks.Values.ToArray();
            Task.WaitAll(pending);
        }
    }
}

namespace ExcelDna.Registration
{
    public class ExcelFunctionRegistration
    {
        public MethodInfo Method { get; set; }
        public bool HasParams { get; set; }
    }

    public static class ExcelRegistration
    {
        /// <summary>The functions handed to the host, by worksheet name.</summary>
        public static readonly Dictionary<string, ExcelFunctionRegistration> Registered = new Dictionary<string, ExcelFunctionRegistration>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The [ExcelFunction] methods of the loaded add-in assemblies.</summary>
        public static IEnumerable<ExcelFunctionRegistration> GetExcelFunctions()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(ExcelRegistration).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m => m.GetCustomAttribute<Integration.ExcelFunctionAttribute>() != null)
                .Select(m => new ExcelFunctionRegistration { Method = m });
        }

        public static void RegisterFunctions(this IEnumerable<ExcelFunctionRegistration> registrations)
        {
            foreach (var registration in registrations)
                Registered[registration.Method.Name] = registration;
        }

        /// <summary>Calls a registered function as a formula would: omitted optional arguments take their defaults.</summary>
        public static object Call(string name, params object[] args)
        {
            var registration = Registered[name];
            var parameters = registration.Method.GetParameters();
            var fixedCount = registration.HasParams ? parameters.Length - 1 : parameters.Length;
            var callArgs = new object[parameters.Length];
            for (int k = 0; k < fixedCount; k++)
                callArgs[k] = k < args.Length ? Convert(args[k], parameters[k].ParameterType) : parameters[k].DefaultValue;
            if (registration.HasParams)
                callArgs[fixedCount] = args.Skip(fixedCount).ToArray();
            return registration.Method.Invoke(null, callArgs);
        }

        private static object Convert(object value, Type type)
        {
            if (type == typeof(object[,]) && !(value is object[,]))
                return new object[,] { { value } };
            if (type == typeof(object) || type == typeof(object[,]) || value == null)
                return value;
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static class ParamsRegistration
    {
        /// <summary>Lets a method ending in params object[] take its trailing arguments.</summary>
        public static IEnumerable<ExcelFunctionRegistration> ProcessParamsRegistrations(this IEnumerable<ExcelFunctionRegistration> registrations)
        {
            foreach (var registration in registrations)
            {
                var last = registration.Method.GetParameters().LastOrDefault();
                registration.HasParams = last != null && last.GetCustomAttribute<ParamArrayAttribute>() != null;
                yield return registration;
            }
        }
    }
}

namespace ExcelDna.IntelliSense
{
    /// <summary>Stand-in: the formula-bar tooltips have no host here.</summary>
    public static class IntelliSenseServer
    {
        public static void Install() { }
        public static void Uninstall() { }
    }
}
