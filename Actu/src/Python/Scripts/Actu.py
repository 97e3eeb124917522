"""Multi-head functions: a worksheet function applied to many heads at once, by its worksheet name."""
import inspect
import numpy as np
import Actu_Functions as af
import Actu_CF as cf

# worksheet name -> the Python function its C# calls (the arguments keep the worksheet order)
_FUNCTIONS = {
    "qx": af.qx, "pxk": af.pxk, "lx": af.lx, "Vxk": af.Vxk,
    "Ax_": af.g_Ax_interpole, "Ax_n": af.g_Ax_temp_interpole, "Axy_": af.g_Axy_interpole,
    "ax": af.ax_interpole, "axn": af.axn_interpole, "axy": af.axy_interpole,
    "ax_flex": af.P_RT_interpole, "ax_y_flex": af.P_RT_XY_interpole, "P_RE": af.P_RE,
    "Dx": af.Dx, "Nx": af.Nx, "Sx": af.Sx, "Cx": af.Cx, "Mx": af.Mx, "Rx": af.Rx,
    "Dxy": af.Dxy, "Nxy": af.Nxy, "Sxy": af.Sxy, "Cxy": af.Cxy, "Mxy": af.Mxy, "Rxy": af.Rxy,
    "lxx_IJ": af.lxx_IJ, "lxx_INV": af.lxx_INV, "lxx_IJ_to_INV": af.lxx_IJ_to_INV,
    "lxx_DC_IJ": af.lxx_DC_IJ, "lxx_DC_INV": af.lxx_DC_INV,
    "P_IJ": af.P_IJ_interpole, "P_INV": af.P_INV_interpole, "P_REA": af.P_REA_interpole,
    "P_INV_CRET_EA": af.P_INV_CRET_EA,
    "P_DC_INV": af.P_DC_INV_interpole, "P_RT_DC_INV": af.P_RT_DC_INV_interpole, "P_RE_DC_INV": af.P_RE_DC_INV_interpole,
    "P_DC_IJ": af.P_DC_IJ_interpole, "P_RT_DC_IJ": af.P_RT_DC_IJ_interpole, "P_RE_DC_IJ": af.P_RE_DC_IJ_interpole,
    "CF_ax": cf.CF_ax_interpole, "CF_axn": cf.CF_axn_interpole, "CF_axy": cf.CF_axy_interpole,
    "CF_Ax_": cf.CF_g_Ax_interpole, "CF_Ax_n": cf.CF_g_Ax_n_interpole, "CF_Axy_": cf.CF_g_Axy_interpole,
    "CF_ax_flex": cf.CF_ax_flex, "CF_ax_y_flex": cf.CF_P_RT_XY_interpole, "CF_P_RE": cf.CF_P_RE,
    "CF_P_IJ": cf.CF_P_IJ_interpole, "CF_P_INV": cf.CF_P_INV_interpole, "CF_P_REA": cf.CF_P_REA_interpole,
    "CF_P_INV_CRET_EA": cf.CF_P_INV_CRET_EA_interpole,
    "CF_P_DC_INV": cf.CF_P_DC_INV_interpole, "CF_P_RT_DC_INV": cf.CF_P_RT_DC_INV_interpole,
    "CF_P_RE_DC_INV": cf.CF_P_RE_DC_INV_interpole, "CF_P_DC_IJ": cf.CF_P_DC_IJ_interpole,
    "CF_P_RT_DC_IJ": cf.CF_P_RT_DC_IJ_interpole, "CF_P_RE_DC_IJ": cf.CF_P_RE_DC_IJ_interpole,
}


def _function(name):
    if name not in _FUNCTIONS:
        raise Exception("fonction inconnue : " + str(name))
    return _FUNCTIONS[name]


def _arguments(function, row):
    """The row's cells in worksheet order; empty trailing cells take the defaults."""
    row = list(row)
    while row and row[-1] is None:
        row.pop()
    params = list(inspect.signature(function).parameters.values())
    if len(row) > len(params) or any(p.default is inspect.Parameter.empty for p in params[len(row):]):
        raise Exception("nombre d'arguments : %d donnés pour %d attendus" % (len(row), len(params)))
    for p, value in zip(params, row):
        if p.name.startswith("table") != isinstance(value, str) or value is None:
            raise Exception("type de l'argument %s : %s attendu" % (p.name, "texte" if p.name.startswith("table") else "nombre"))
    return row + [p.default for p in params[len(row):]]


def _cells(result):
    return [float(v) for v in np.asarray(result)[0]] if isinstance(result, np.ndarray) else [result]


def _padded(rows):
    width = max(len(row) for row in rows)
    return [row + [0.0] * (width - len(row)) for row in rows]


def _call(function, row):
    f = _function(function)
    return _cells(f(*_arguments(f, row)))


def Func_by_matrix(function, matrix):
    """One result row per head (row of arguments); a head that fails gives "erreur"."""
    rows = []
    for row in matrix:
        try:
            rows.append(_call(function, row))
        except Exception:
            rows.append(["erreur"])
    return _padded(rows)


def s_Func_by_matrix(function, matrix):
    """First column the amount of each head; one row, the amount-weighted sum of the heads' results."""
    rows = []
    for k, row in enumerate(matrix):
        row = list(row)
        try:
            rows.append([row[0] * v for v in _call(function, row[1:])])
        except Exception as ex:
            raise Exception("tête %d : %s" % (k + 1, ex))
    return [list(np.sum(_padded(rows), axis=0))]


def c_Func_by_matrix(function, matrix):
    """One row per head: "OK", or the reason its arguments fail."""
    rows = []
    for row in matrix:
        try:
            _call(function, row)
            _check_ages(function, list(row))
            rows.append(["OK"])
        except Exception as ex:
            rows.append([str(ex)])
    return rows


def _check_ages(function, row):
    """An age past the last age of its table (where lx is 0) is flagged."""
    names = list(inspect.signature(_function(function)).parameters)
    for age, table, birth in (("x", "table", "annee_nais"), ("x", "table_x", "annee_nais_x"), ("y", "table_y", "annee_nais_y"),
                              ("x", "tablex", "ann_nai_x"), ("y", "tabley", "ann_nai_y")):
        if age in names and table in names and names.index(table) < len(row):
            year = row[names.index(birth)] if birth in names and names.index(birth) < len(row) else 0
            last = len(af._Table.get(row[names.index(table)], year).lx) - 1
            if row[names.index(age)] > last:
                raise Exception("âge %g hors de la table %s (0 à %d ans)" % (row[names.index(age)], row[names.index(table)], last))


def Func_by_range(function, *args):
    """Each argument a vector or a single value; vectors of one length; one result row per index."""
    lengths = {len(a) for a in args if isinstance(a, (list, tuple))}
    if len(lengths) > 1:
        raise Exception("les vecteurs doivent avoir la même longueur")
    n = lengths.pop() if lengths else 1
    columns = [a if isinstance(a, (list, tuple)) else [a] * n for a in args]
    return _padded([_call(function, [c[k] for c in columns]) for k in range(n)])
