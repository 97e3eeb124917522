/*
 * Converts values between Excel-DNA worksheet data and Python.NET objects. Excel arrays go out as
 * Python literal text or as nested row lists with empty cells set to null. Python sequences of
 * rows come back as rectangular object arrays, with floats, ints and strings unwrapped into
 * managed values.
 */
using ExcelDna.Integration;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ActuAddin
{
    static class Utils
    {
        /// <summary>
        /// Copies the entry at columnIndex from each row into a new array, so a 3x2 matrix with
        /// columnIndex 1 gives 3 elements.
        /// </summary>
        public static object[] GetColumn(this object[,] matrix, int columnIndex)
        {
            int rowsCount = matrix.GetLength(0);
            var column = new object[rowsCount];
            for (int rowIndex = 0; rowIndex < rowsCount; ++rowIndex)
            {
                column[rowIndex] = matrix[rowIndex, columnIndex];
            }
            return column;
        }


        /// <summary>
        /// Builds text that Python reads as a literal. Nested object arrays become bracketed lists,
        /// built recursively. Doubles use the invariant culture, so 1.5 never prints as 1,5. Other
        /// values fall back to ToString.
        /// </summary>
        internal static string ToStringAcceptableByPython(this object arg)
        {
            var array = arg as object[];
            if (array != null)
                return "[" + String.Join(", ", array.Select(a => a.ToStringAcceptableByPython())) + "]";
            var toAdd = arg as double?;
            if (toAdd != null)
                return ((double)toAdd).ToString(CultureInfo.InvariantCulture);
            // Backslashes and quotes are escaped, so l'a gives 'l\'a'.
            if (arg is string)
                return String.Format("'{0}'", ((string)arg).Replace("\\", "\\\\").Replace("'", "\\'"));
            return arg.ToString();
        }

        internal static List<List<object>> ToMatrixAcceptableByPython(this object[,] range)
        {
            var pythonMatrix = new List<List<object>>();
            for (int i = 0; i < range.GetLength(0); ++i)
            {
                var row = new List<object>();
                for (int j = 0; j < range.GetLength(1); j++)
                {
                    // ExcelEmpty cells become null, so Python sees None; every other cell value
                    // passes through unchanged.
                    var toAdd = (range[i, j] is ExcelEmpty) ? null : range[i, j];
                    row.Add(toAdd);
                }
                pythonMatrix.Add(row);
            }
            return pythonMatrix;
        }

        internal static object[,] ToMatrixAcceptableByCSharp(PyObject range)
        {
            var pythonMatrix = new List<List<object>>();
            foreach (dynamic row in new PyIterable(range))
            {
                var csharpRow = new List<object>();
                foreach (dynamic element in new PyIterable(row))
                {
                    // The tests run in order. An element whose text is "erreur" is kept as the
                    // Python object. Otherwise an element is converted when its Python type name
                    // contains float, int or str.
                    object toAdd = (element.ToString() == "erreur") ? element :
                                (element.GetPythonType().ToString().Contains("float")) ? ((PyObject) element).AsManagedObject(typeof(double)) :
                                (element.GetPythonType().ToString().Contains("int")) ? ((PyObject) element).AsManagedObject(typeof(int)) :
                                (element.GetPythonType().ToString().Contains("str")) ? element.ToString() :
                                (element == null) ? ExcelEmpty.Value :
                                element;
                    csharpRow.Add(toAdd);

                }
                pythonMatrix.Add(csharpRow);
            }
            var nbRow = pythonMatrix.Count;
            // The column count comes from the first row. A shorter later row makes the copy throw
            // ArgumentOutOfRangeException, and extra entries in a longer row are dropped.
            var nbCols = pythonMatrix[0].Count;
            var csharpMatrix = new object[nbRow, nbCols];
            for (int i = 0; i < nbRow; ++i)
            {
                for (int j = 0; j < nbCols; ++j)
                {
                    csharpMatrix[i, j] = pythonMatrix[i][j];
                }
            }
            return csharpMatrix;
        }

        internal static object[] ToVectorAcceptableByCSharp(PyObject range)
        {
            var pythonMatrix = new List<object>();
            // Only range[0] is read, so [[1.0, 2.0]] yields two elements. Only elements whose type
            // name mentions numpy become doubles.
            foreach (dynamic element in new PyIterable(range[0]))
            {
                object toAdd = (element.GetPythonType().ToString().Contains("numpy")) ? ((PyObject) element).AsManagedObject(typeof(double)) :
                            (element == null) ? ExcelEmpty.Value :
                            element;
                pythonMatrix.Add(toAdd);

            }
            return pythonMatrix.ToArray();
        }
    }
}
