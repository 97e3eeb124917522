"""Actuarial functions of the Actu add-in, on the regulatory tables of Actu.xlsx."""
import numpy as np
from Excel_Manager import ExcelManager

# sheet name -> (header row, float array of the rows below it, NaN for an empty cell)
_tables = {}
# (table name, birth year) -> _Table built from the loaded tables
_cache = {}


def _load_tables():
    """Reads every sheet of the open workbook into numpy arrays kept in the module."""
    if ExcelManager.workbook is None:
        raise Exception("le classeur des tables réglementaires n'est pas ouvert")
    _tables.clear()
    _cache.clear()
    for ws in ExcelManager.workbook.worksheets:
        rows = list(ws.iter_rows(values_only=True))
        _tables[ws.title] = (rows[0], np.array([[np.nan if v is None else float(v) for v in row] for row in rows[1:]]))


# ---------------------------------------------------------------------------------------------
# Mortality tables
# ---------------------------------------------------------------------------------------------
# name a user types -> (sheet, age shift sheet or None, generational)
_NAMES = {
    "TH0002DC": ("TH0002", None, False), "TF0002DC": ("TF0002", None, False),
    "TH0002VIE": ("TH0002", "decalage_TH0002", False), "TF0002VIE": ("TF0002", "decalage_TF0002", False),
    "TD8890": ("TD8890", None, False), "TV8890": ("TV8890", None, False),
    "TG05H": ("TGH05", None, True), "TG05F": ("TGF05", None, True),
    "TGH05": ("TGH05", None, True), "TGF05": ("TGF05", None, True),
    "certaine": (None, None, False),
}


def _sheet(name):
    if not _tables:
        raise Exception("les tables réglementaires ne sont pas chargées")
    return _tables[name]


def _q(lx):
    """Death rates of an lx vector (1 where lx is 0)."""
    nxt = np.append(lx[1:], 0.0)
    with np.errstate(divide="ignore", invalid="ignore"):
        return np.where(lx > 0, 1 - nxt / lx, 1.0)


def _rebuild(lx, q, start):
    """lx from the same radix lx[start] and the death rates q."""
    out = lx.copy()
    for a in range(start, len(lx) - 1):
        out[a + 1] = out[a] * (1 - q[a])
    return out


def _at(row, s):
    """Row value at fractional positions s, linear between whole positions, 0 past the row."""
    s = np.asarray(s, dtype=float)
    ext = np.append(row, [0.0, 0.0])
    k = np.clip(np.floor(s + 1e-9).astype(int), 0, len(row))
    return ext[k] * (1 - (s - k)) + ext[k + 1] * (s - k)


class _Table:
    """lx of a table by age (0 past its last age); l(t) interpolates linearly between whole ages."""

    def __init__(self, table, annee_nais=0):
        name, _, shock = str(table).partition("_")
        if name not in _NAMES:
            raise Exception("table inconnue : " + str(table))
        sheet, shift, generational = _NAMES[name]
        self.start = 0
        if sheet is None:
            lx = np.ones(int(_sheet("TGH05")[1][:, 0].max()) + 1)
        elif generational:
            annee_nais = int(annee_nais or 0)
            if annee_nais == 0:
                raise Exception("année de naissance obligatoire pour la table " + name)
            header, data = _sheet(sheet)
            years = [int(y) for y in header[1:]]
            if annee_nais not in years:
                raise Exception("année de naissance %d hors de la table %s (%d-%d)" % (annee_nais, name, years[0], years[-1]))
            lx = data[:, 1 + years.index(annee_nais)]
            self.start = max(0, 1996 - annee_nais)
            lx = np.nan_to_num(lx, nan=0.0)
        else:
            lx = _sheet(sheet)[1][:, 1].copy()
        if shift is not None:
            q = _q(lx)
            shifted = q.copy()
            for age_min, age_max, decalage in _sheet(shift)[1]:
                top = len(lx) - 1 if np.isnan(age_max) else int(age_max)
                for a in range(int(age_min), top + 1):
                    shifted[a] = q[min(max(a + int(decalage), 0), len(q) - 1)]
            lx = _rebuild(lx, shifted, 0)
        if shock:
            lx = _rebuild(lx, np.clip(_q(lx) * (1 - float(shock) / 100), 0, 1), self.start)
        self.name, self.lx = name, lx

    @staticmethod
    def get(table, annee_nais=0):
        key = (str(table), int(annee_nais or 0))
        if key not in _cache:
            _cache[key] = _Table(table, annee_nais)
        return _cache[key]

    def l(self, t):
        t = np.asarray(t, dtype=float)
        if np.any(t < self.start - 1e-9):
            raise Exception("âge %g antérieur au début de la table %s pour cette génération (âge minimal %d)"
                            % (np.min(t), self.name, self.start))
        return _at(self.lx, t)

    def p(self, x, t):
        """Probability that a head aged x lives t more years."""
        lx = self.l(x)
        return np.where(lx > 0, self.l(np.asarray(x) + np.asarray(t)) / np.where(lx > 0, lx, 1), 0.0)


def lx(table, x, annee_nais=0):
    return float(_Table.get(table, annee_nais).l(x))


def qx(table, x, annee_nais=0):
    return float(1 - _Table.get(table, annee_nais).p(x, 1))


def pxk(table, x, k, annee_nais=0):
    return float(_Table.get(table, annee_nais).p(x, k))


def edit_table(table):
    """'0' lists the table names; a name gives its rows [age, lx] (generational: birth years header)."""
    if str(table) in ("0", "0.0"):
        return [[name] for name in _NAMES]
    name = str(table).partition("_")[0]
    if name in _NAMES and _NAMES[name][2]:
        years = [int(y) for y in _sheet(_NAMES[name][0])[0][1:]]
        columns = [_Table.get(table, y).lx for y in years]
        return [["age"] + years] + [[a] + [float(c[a]) for c in columns] for a in range(len(columns[0]))]
    t = _Table.get(table)
    return [[a, float(v)] for a, v in enumerate(t.lx)]


# ---------------------------------------------------------------------------------------------
# Payment schedules: (times in years from now, expected amounts, discount factors)
# A value is the sum of amounts x discount factors; Actu_CF sums the same amounts by period.
# ---------------------------------------------------------------------------------------------
def _schedule(t=(), a=(), d=None):
    t = np.asarray(t, dtype=float)
    a = np.asarray(a, dtype=float) * np.ones_like(t)
    return t, a, (np.ones_like(t) if d is None else np.asarray(d, dtype=float) * np.ones_like(t))


def _join(*schedules):
    return tuple(np.concatenate([s[k] for s in schedules]) for k in range(3))


def _shift(s, T, w, dT):
    """A schedule that starts at time T, weighted by w and discounted by dT to T."""
    return s[0] + T, s[1] * w, s[2] * dT


def _discounted(s, i):
    """Discounts a schedule at rate i from now."""
    return s[0], s[1], s[2] * (1 + i) ** -s[0]


def _value(s):
    return float(np.sum(s[1] * s[2]))


def _interpolated(schedule, args, positions):
    """Linear interpolation (bilinear for two positions) between whole values of the arguments."""
    combos = [(1.0, list(args))]
    for j in positions:
        k = int(np.floor(float(args[j]) + 1e-9))
        f = float(args[j]) - k
        combos = [(w * ww, a[:j] + [kk] + a[j + 1:]) for w, a in combos
                  for kk, ww in ((k, 1 - f), (k + 1, f)) if ww > 1e-12]
    parts = [schedule(*a) for _, a in combos]
    return _join(*[(s[0], s[1] * w, s[2]) for (w, _), s in zip(combos, parts)])


def _periods(start, end, m, e):
    """Start times of the periods of 1/m year from start to end, and their payment times."""
    m = float(m)
    n = max(int(np.floor((end - start) * m + 1e-9)), 0)
    begins = start + np.arange(n) / m
    return begins, begins + (0 if float(e) == 1 else 1 / m)


def _start(x, xb):
    return x if xb in (0, x) else max(x, xb)


# life schedules, whole ages -------------------------------------------------------------------
def _S_Ax(table, x, annee_nais, xt=None, r=0.0):
    t = _Table.get(table, annee_nais)
    end = len(t.lx) - x if xt is None else xt - x
    k = np.arange(max(int(np.ceil(end - 1e-9)), 0))
    return _schedule(k + 1, (t.p(x, k) - t.p(x, k + 1)) * (1 + r) ** (k + 1))


def _joint(table_x, table_y, x, y, annee_nais_x, annee_nais_y):
    tx, ty = _Table.get(table_x, annee_nais_x), _Table.get(table_y, annee_nais_y)
    n = max(len(tx.lx) - x, len(ty.lx) - y, 0)
    return (lambda k: tx.p(x, k) * ty.p(y, k)), n


def _S_Axy(table_x, table_y, x, y, annee_nais_x, annee_nais_y):
    p, n = _joint(table_x, table_y, x, y, annee_nais_x, annee_nais_y)
    k = np.arange(n)
    return _schedule(k + 1, p(k) - p(k + 1))


def _S_axy(table_x, table_y, x, y, annee_nais_x, annee_nais_y):
    p, n = _joint(table_x, table_y, x, y, annee_nais_x, annee_nais_y)
    k = np.arange(1, n + 1)
    return _schedule(k, p(k))


def _S_RT(x, xb, xt, annee_nais, r, m, e, g, table):
    """Annuity of 1 a year on x from xb to xt, m payments a year (e = 1 in advance, -1 in arrears)."""
    t = _Table.get(table, annee_nais)
    xt = min(xt, len(t.lx) + 1)
    _, pay = _periods(_start(x, xb), xt, m, e)
    pay = pay - x
    return _schedule(pay, t.p(x, pay) / float(m) * (1 + r) ** pay * (1 + g))


def _tier(a, x0, x1, x2, x3, pal_1, pal_2, pal_3):
    return np.select([(a >= x0) & (a < x1), (a >= x1) & (a < x2), (a >= x2) & (a < x3)], [pal_1, pal_2, pal_3], 0.0)


def _S_RE(x, xt, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3):
    """Education annuity on the child aged x: the tier of each period's starting age, never past xt."""
    t = _Table.get(table, annee_nais)
    begins, pay = _periods(x, min(xt, x3), m, e)
    tiers = _tier(begins, x0, x1, x2, x3, pal_1, pal_2, pal_3)
    pay = pay - x
    return _schedule(pay, tiers * t.p(x, pay) / float(m) * (1 + r) ** pay * (1 + g))


def _S_RT_XY(x, xb, xt, y, yb, yt, tx_reversion, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd):
    parts = []
    if not x_dcd and typ_cal in (0, 1):
        parts.append(_S_RT(x, xb, xt, ann_nai_x, 0.0, m, e, g, tablex))
    if x_dcd or typ_cal in (0, 2):
        ty = _Table.get(tabley, ann_nai_y)
        _, pay = _periods(_start(y, yb), min(yt, len(ty.lx) + 1), m, e)
        pay = pay - y
        x_dead = 1.0 if x_dcd else 1 - _Table.get(tablex, ann_nai_x).p(x, pay)
        parts.append(_schedule(pay, tx_reversion * ty.p(y, pay) * x_dead / float(m) * (1 + g)))
    return _join(_schedule(), *parts)


# life schedules at fractional ages (the *_interpole functions) and their values -----------------
def _F_Ax(table, x, i, annee_nais=0):
    return _discounted(_interpolated(lambda x: _S_Ax(table, x, annee_nais), [x], [0]), i)


def _F_Ax_temp(table, x, xt, i, r, annee_nais=0):
    return _discounted(_interpolated(lambda x: _S_Ax(table, x, annee_nais, xt, r), [x], [0]), i)


def _F_Axy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return _discounted(_interpolated(lambda x, y: _S_Axy(table_x, table_y, x, y, annee_nais_x, annee_nais_y), [x, y], [0, 1]), i)


def _F_ax(table, x, i, annee_nais=0):
    return _discounted(_interpolated(lambda x: _S_RT(x, 0, 130, annee_nais, 0.0, 1, -1, 0.0, table), [x], [0]), i)


def _F_axn(table, x, n, i, r, annee_nais=0):
    return _discounted(_interpolated(lambda x: _S_RT(x, 0, x + n, annee_nais, r, 1, 1, 0.0, table), [x], [0]), i)


def _F_axy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return _discounted(_interpolated(lambda x, y: _S_axy(table_x, table_y, x, y, annee_nais_x, annee_nais_y), [x, y], [0, 1]), i)


def _F_RT(x, xb, xt, i, annee_nais, r, m, e, g, table):
    return _discounted(_interpolated(lambda x: _S_RT(x, xb, xt, annee_nais, r, m, e, g, table), [x], [0]), i)


def _F_RT_XY(x, xb, xt, y, yb, yt, tx_reversion, i, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd):
    return _discounted(_interpolated(lambda x, y: _S_RT_XY(x, xb, xt, y, yb, yt, tx_reversion, m, e, g, tablex, tabley,
                                                           ann_nai_x, ann_nai_y, int(typ_cal), bool(x_dcd)), [x, y], [0, 1]), i)


def _F_RE(x, xt, i, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3):
    return _discounted(_interpolated(lambda x: _S_RE(x, xt, annee_nais, r, m, e, g, table, x0, x1, x2, x3,
                                                     pal_1, pal_2, pal_3), [x], [0]), i)


def g_Ax_interpole(table, x, i, annee_nais=0):
    return _value(_F_Ax(table, x, i, annee_nais))


def g_Ax_temp_interpole(table, x, xt, i, r, annee_nais=0):
    return _value(_F_Ax_temp(table, x, xt, i, r, annee_nais))


def g_Axy_interpole(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return _value(_F_Axy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y))


def ax_interpole(table, x, i, annee_nais=0):
    return _value(_F_ax(table, x, i, annee_nais))


def axn_interpole(table, x, n, i, r, annee_nais=0):
    return _value(_F_axn(table, x, n, i, r, annee_nais))


def axy_interpole(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return _value(_F_axy(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y))


def P_RT_interpole(x, xb, xt, i, annee_nais, r, m, e, g, table):
    return _value(_F_RT(x, xb, xt, i, annee_nais, r, m, e, g, table))


def P_RT_XY_interpole(x, xb, xt, y, yb, yt, tx_reversion, i, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd):
    return _value(_F_RT_XY(x, xb, xt, y, yb, yt, tx_reversion, i, m, e, g, tablex, tabley, ann_nai_x, ann_nai_y, typ_cal, x_dcd))


def P_RE(x, xt, i, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3):
    return _value(_F_RE(x, xt, i, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3))


# ---------------------------------------------------------------------------------------------
# Commutation numbers (whole ages): D = v^x l(x), N = sum of D from x on, S = sum of N,
# C = v^(x+1) (l(x) - l(x+1)), M = sum of C, R = sum of M. Joint lives: l(x+k) l(y+k), v^x.
# ---------------------------------------------------------------------------------------------
def _commutation(l, x, i):
    v = 1 / (1 + i)
    k = np.arange(len(l) - 1)
    D = v ** (x + k) * l[:-1]
    C = v ** (x + k + 1) * (l[:-1] - l[1:])
    return {"D": D[0], "N": D.sum(), "S": ((k + 1) * D).sum(), "C": C[0], "M": C.sum(), "R": ((k + 1) * C).sum()}


def _single(table, x, i, annee_nais):
    t = _Table.get(table, annee_nais)
    return _commutation(t.l(np.arange(int(x), len(t.lx) + 1)), int(x), i)


def _pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y):
    tx, ty = _Table.get(table_x, annee_nais_x), _Table.get(table_y, annee_nais_y)
    k = np.arange(max(len(tx.lx) - int(x), len(ty.lx) - int(y), 0) + 1)
    return _commutation(tx.l(int(x) + k) * ty.l(int(y) + k), int(x), i)


def Dx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["D"])


def Nx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["N"])


def Sx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["S"])


def Cx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["C"])


def Mx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["M"])


def Rx(table, x, i, annee_nais=0):
    return float(_single(table, x, i, annee_nais)["R"])


def Dxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["D"])


def Nxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["N"])


def Sxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["S"])


def Cxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["C"])


def Mxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["M"])


def Rxy(table_x, table_y, x, y, i, annee_nais_x=0, annee_nais_y=0):
    return float(_pair(table_x, table_y, x, y, i, annee_nais_x, annee_nais_y)["R"])


# ---------------------------------------------------------------------------------------------
# BCAC laws (arrêté du 24 décembre 2010): ages at entry in the state, seniority in months (IJ)
# or years (INV). An age under a law's first row uses that row; one past its last row is refused.
# ---------------------------------------------------------------------------------------------
_LAWS = {
    "IJ": ("maintien_incapacite", "loi de maintien en incapacité", "mois"),
    "PASSAGE": ("passage_invalidite", "loi de passage en invalidité", "mois"),
    "INV": ("maintien_invalidite", "loi de maintien en invalidité", "ans"),
}


def _law(law, age, anc=None):
    """The row of the law for a whole age (empty cells read as 0); anc, if given, is checked."""
    sheet, label, unit = _LAWS[law]
    header, data = _sheet(sheet)
    ages, last = data[:, 0], len(header) - 2
    if age > ages[-1]:
        raise Exception("âge %g hors de la %s (%d à %d ans)" % (age, label, ages[0], ages[-1]))
    if anc is not None and not 0 <= anc <= last:
        raise Exception("ancienneté %g hors de la %s (0 à %d %s)" % (anc, label, last, unit))
    return np.nan_to_num(data[int(np.searchsorted(ages, max(age, ages[0]))), 1:], nan=0.0)


def lxx_IJ(age_IJ, anc_IJ):
    return float(_law("IJ", age_IJ, anc_IJ)[int(anc_IJ)])


def lxx_INV(age_INV, anc_INV):
    return float(_law("INV", age_INV, anc_INV)[int(anc_INV)])


def lxx_IJ_to_INV(age_IJ, anc_IJ):
    return float(_law("PASSAGE", age_IJ, anc_IJ)[int(anc_IJ)])


def lxx_DC_IJ(age_IJ, anc_IJ):
    """Survival of a head in incapacity: TD 88-90 at the attained age (anc_IJ in months)."""
    return float(_Table.get("TD8890").l(age_IJ + anc_IJ / 12))


def lxx_DC_INV(age_INV, anc_INV):
    """Survival of a head in invalidity: TD 88-90 at the attained age (anc_INV in years)."""
    return float(_Table.get("TD8890").l(age_INV + anc_INV))


def _q_DC(y, h, tx_surmortalite):
    """Probability of dying within h years at attained age y (TD 88-90), raised by tx_surmortalite."""
    td = _Table.get("TD8890")
    return np.minimum(1.0, (1 - td.p(y, h)) * (1 + tx_surmortalite))


# disability schedules, whole age and seniority ------------------------------------------------
def _ij_months(a, k, anc_limite_IJ, age_limite_IJ):
    row = _law("IJ", a, k)
    j = np.arange(k, min(int(anc_limite_IJ), len(row) - 1))
    j = j[a + j / 12 < age_limite_IJ - 1e-9]
    return row, j


def _S_IJ(a, k, anc_limite_IJ, age_limite_IJ, r, g):
    """Monthly benefit 1 at the start of each month in incapacity."""
    row, j = _ij_months(a, k, anc_limite_IJ, age_limite_IJ)
    t = (j - k) / 12
    return _schedule(t, row[j] / row[k] * (1 + r) ** t * (1 + g))


def _S_INV(a, n, age_limite_INV, r, g):
    """Invalidity pension of 1 a year, paid monthly in advance until age_limite_INV."""
    if a + n >= age_limite_INV:
        return _schedule()
    row = _law("INV", a, n)
    t = np.arange(int(np.ceil((age_limite_INV - a - n) * 12 - 1e-9))) / 12
    return _schedule(t, _at(row, n + t) / row[n] / 12 * (1 + r) ** t * (1 + g))


def _passages(a, k, anc_limite_IJ, age_limite_IJ, typ_cal=True):
    """Months of incapacity, the probability of passing into invalidity in each (per head in
    incapacity at k) and the time of passage (end of the month)."""
    row, j = _ij_months(a, k, anc_limite_IJ, age_limite_IJ)
    p = _law("PASSAGE", a)
    j = j[j < len(p)]
    prob = p[j] if typ_cal else (p[j] + p[np.minimum(j + 1, len(p) - 1)]) / 2
    return j, prob / row[k], (j + 1 - k) / 12


def _after_passage(a, k, anc_limite_IJ, age_limite_IJ, typ_cal, r, discount, inv_schedule):
    """For each month of passage, inv_schedule(age at passage, time of passage) shifted to that time."""
    parts = [_schedule()]
    for j, prob, T in zip(*_passages(a, k, anc_limite_IJ, age_limite_IJ, typ_cal)):
        s = _interpolated(lambda age: inv_schedule(age, T), [a + (j + 1) / 12], [0])
        parts.append(_shift(s, T, prob * (1 + r) ** T, discount(T)))
    return _join(*parts)


def _S_REA(a, k, anc_limite_IJ, age_limite_INV, r, g, typ_cal):
    """Rente en attente: the invalidity pension of those passing from incapacity into invalidity."""
    return _after_passage(a, k, anc_limite_IJ, age_limite_INV, typ_cal, r, lambda T: 1.0,
                          lambda age, T: _S_INV(age, 0, age_limite_INV, r, g))


def _S_INV_CRET(a, n, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e):
    """Still invalid at age_limite_INV (discounted at i_iard), then the life annuity at i_vie."""
    row = _law("INV", a, n)
    T = age_limite_INV - a - n
    prob = float(_at(row, n + T)) / row[n] if T >= 0 else 0.0
    annuity = _discounted(_S_RT(age_limite_INV, 0, 130, annee_nais, r, m, e, g, table), i_vie)
    return _shift(annuity, T, prob * (1 + r) ** T, (1 + i_iard) ** -T)


def _F_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, i, r, g):
    return _discounted(_interpolated(lambda a, k: _S_IJ(a, k, anc_limite_IJ, age_limite_IJ, r, g),
                                     [age_IJ, anc_IJ], [0, 1]), i)


def _F_INV(age_INV, anc_INV, age_limite_INV, i, r, g):
    return _discounted(_interpolated(lambda a, n: _S_INV(a, n, age_limite_INV, r, g), [age_INV, anc_INV], [0, 1]), i)


def _F_REA(age_IJ, anc_IJ, anc_limite_IJ, age_limite_INV, i, r, g, typ_cal):
    return _discounted(_interpolated(lambda a, k: _S_REA(a, k, anc_limite_IJ, age_limite_INV, r, g, bool(typ_cal)),
                                     [age_IJ, anc_IJ], [0, 1]), i)


def _F_INV_CRET(age_INV, anc_INV, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e):
    return _interpolated(lambda a, n: _S_INV_CRET(a, n, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e),
                         [age_INV, anc_INV], [0, 1])


def P_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, i, r, g):
    return _value(_F_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, i, r, g))


def P_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, g):
    return _value(_F_INV(age_INV, anc_INV, age_limite_INV, i, r, g))


def P_REA_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_INV, i, r, g, typ_cal):
    return _value(_F_REA(age_IJ, anc_IJ, anc_limite_IJ, age_limite_INV, i, r, g, typ_cal))


def P_INV_CRET_EA(age_INV, anc_INV, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e):
    return _value(_F_INV_CRET(age_INV, anc_INV, age_limite_INV, r, i_iard, i_vie, g, annee_nais, table, m, e))


# ---------------------------------------------------------------------------------------------
# Death while disabled. benefit(T) is the schedule paid on a death at time T, valued from T.
# ---------------------------------------------------------------------------------------------
def _S_DC_INV(a, n, age_limite_INV, i_iard, tx_surmortalite, benefit):
    """Death in invalidity in year k (end of year), while still invalid and before age_limite_INV."""
    parts = [_schedule()]
    if a + n < age_limite_INV:
        row = _law("INV", a, n)
        for k in range(int(np.ceil(age_limite_INV - a - n - 1e-9))):
            prob = _at(row, n + k) / row[n] * _q_DC(a + n + k, 1, tx_surmortalite)
            parts.append(_shift(benefit(k + 1), k + 1, prob, (1 + i_iard) ** -(k + 1)))
    return _join(*parts)


def _S_DC_IJ(a, k, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, tx_surmortalite, etat_DC, benefit):
    """etat_DC 1: death in incapacity (end of month); 2: death in invalidity after passing into it; 0: both."""
    discount = lambda T: (1 + i_iard) ** -T
    parts = [_schedule()]
    if etat_DC in (0, 1):
        row, j = _ij_months(a, k, anc_limite_IJ, age_limite_IJ)
        for jj in j:
            T = (jj + 1 - k) / 12
            prob = row[jj] / row[k] * _q_DC(a + jj / 12, 1 / 12, tx_surmortalite)
            parts.append(_shift(benefit(T), T, prob, discount(T)))
    if etat_DC in (0, 2):
        parts.append(_after_passage(a, k, anc_limite_IJ, age_limite_IJ, True, 0.0, discount,
                                    lambda age, T: _S_DC_INV(age, 0, age_limite_INV, i_iard, tx_surmortalite,
                                                             lambda T2: benefit(T + T2))))
    return _join(*parts)


def _capital(r):
    return lambda T: _schedule([0.0], [(1 + r) ** T])


def _annuity(x, xb, xt, i_vie, annee_nais, r, m, e, g, table, rente, dur_max_gar, dur_max):
    """Annuity rente to the beneficiary aged x now, valued at i_vie from the death at T (alive then)."""
    def benefit(T):
        end = min(xt, x + T + dur_max) if dur_max_gar else xt
        s = _interpolated(lambda b: _S_RT(b, xb, end, annee_nais, r, m, e, g, table), [x + T], [0])
        s = _discounted(s, i_vie)
        return s[0], s[1] * rente * _Table.get(table, annee_nais).p(x, T), s[2]
    return benefit


def _education(x, xt, i_vie, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3):
    """Education annuity on the child aged x now, valued at i_vie from the death at T (alive then)."""
    def benefit(T):
        s = _discounted(_interpolated(lambda c: _S_RE(c, xt, annee_nais, r, m, e, g, table, x0, x1, x2, x3,
                                                      pal_1, pal_2, pal_3), [x + T], [0]), i_vie)
        return s[0], s[1] * _Table.get(table, annee_nais).p(x, T), s[2]
    return benefit


def _DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, tx_surmortalite, benefit):
    return _interpolated(lambda a, n: _S_DC_INV(a, n, age_limite_INV, i_iard, tx_surmortalite, benefit),
                         [age_INV, anc_INV], [0, 1])


def _DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, tx_surmortalite, etat_DC, benefit):
    return _interpolated(lambda a, k: _S_DC_IJ(a, k, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard,
                                               tx_surmortalite, int(etat_DC), benefit), [age_IJ, anc_IJ], [0, 1])


def _F_DC_INV(age_INV, anc_INV, age_limite_INV, i, r, tx_surmortalite):
    return _DC_INV(age_INV, anc_INV, age_limite_INV, i, tx_surmortalite, _capital(r))


def _F_RT_DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, x, xb, xt, i_vie, annee_nais, r, m, e, g, table,
                 rente, dur_max_gar=False, dur_max=0):
    return _DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, 0.0,
                   _annuity(x, xb, xt, i_vie, annee_nais, r, m, e, g, table, rente, dur_max_gar, dur_max))


def _F_RE_DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, x, xt, i_vie, annee_nais, r, m, e, g, table,
                 x0, x1, x2, x3, pal_1, pal_2, pal_3):
    return _DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, 0.0,
                   _education(x, xt, i_vie, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3))


def _F_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, r, tx_surmortalite, etat_DC=0):
    return _DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, tx_surmortalite, etat_DC,
                  _capital(r))


def _F_RT_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xb, xt, i_vie,
                annee_nais, r, m, e, g, table, rente, etat_DC=0, dur_max_gar=False, dur_max=0):
    return _DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, 0.0, etat_DC,
                  _annuity(x, xb, xt, i_vie, annee_nais, r, m, e, g, table, rente, dur_max_gar, dur_max))


def _F_RE_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xt, i_vie, annee_nais,
                r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, etat_DC=0):
    return _DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, 0.0, etat_DC,
                  _education(x, xt, i_vie, annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3))


def P_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i, r, tx_surmortalite):
    return _value(_F_DC_INV(age_INV, anc_INV, age_limite_INV, i, r, tx_surmortalite))


def P_RT_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard, x, xb, xt, i_vie, annee_nais, r, m, e, g, table,
                          rente, dur_max_gar=False, dur_max=0):
    return _value(_F_RT_DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, x, xb, xt, i_vie, annee_nais, r, m, e, g,
                               table, rente, dur_max_gar, dur_max))


def P_RE_DC_INV_interpole(age_INV, anc_INV, age_limite_INV, i_iard, x, xt, i_vie, annee_nais, r, m, e, g, table,
                          x0, x1, x2, x3, pal_1, pal_2, pal_3):
    return _value(_F_RE_DC_INV(age_INV, anc_INV, age_limite_INV, i_iard, x, xt, i_vie, annee_nais, r, m, e, g, table,
                               x0, x1, x2, x3, pal_1, pal_2, pal_3))


def P_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, r, tx_surmortalite, etat_DC=0):
    return _value(_F_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, r, tx_surmortalite, etat_DC))


def P_RT_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xb, xt, i_vie,
                         annee_nais, r, m, e, g, table, rente, etat_DC=0, dur_max_gar=False, dur_max=0):
    return _value(_F_RT_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xb, xt, i_vie,
                              annee_nais, r, m, e, g, table, rente, etat_DC, dur_max_gar, dur_max))


def P_RE_DC_IJ_interpole(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xt, i_vie, annee_nais,
                         r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, etat_DC=0):
    return _value(_F_RE_DC_IJ(age_IJ, anc_IJ, anc_limite_IJ, age_limite_IJ, age_limite_INV, i_iard, x, xt, i_vie,
                              annee_nais, r, m, e, g, table, x0, x1, x2, x3, pal_1, pal_2, pal_3, etat_DC))


# ---------------------------------------------------------------------------------------------
# Mathematical reserve
# ---------------------------------------------------------------------------------------------
def Vxk(table, x, k, n, alpha, lambda_, gamma, ta, COT_EP_NET, COT_DC, i, mk, f, K_DC, mixte, SPP, annee_nais=0, gamma_op=0):
    """Prospective reserve of an n-year contract on x, at year k plus mk months (age z = x + k + mk/12,
    h = n - k - mk/12 years left), at rate i on table:
      V = K_DC A1(z, h) + mixte K_DC hEz + G - (1 - lambda_/100) (COT_EP_NET + COT_DC / (1 + ta)) a(f)(z, h) - Z
    - A1(z, h): death capital K_DC paid at the end of the year of death (of contract years from the
      valuation date, the last one cut at the term); hEz: endowment K_DC at the term if mixte = 1.
    - premiums COT_EP_NET (savings) and COT_DC (death cover, ta = tax rate included in it) a year, paid
      f times a year in advance on the contract's dates k + s/f, none if SPP = 1 (paid-up); lambda_ (%)
      is their loading, so only (1 - lambda_/100) of them funds the reserve.
    - G = gamma K_DC a year of management costs, paid in advance each year left; gamma_op = 0: every
      year left, gamma_op = 1: only while premiums are paid (none if SPP = 1).
    - Z = alpha/100 K_DC a(f)(z, h) / a(f)(x, n): the acquisition loading alpha (%) of the capital, not
      yet amortised by the premiums left (zillmerisation; none if SPP = 1).
    """
    t = _Table.get(table, annee_nais)
    v = 1 / (1 + i)
    z, h = x + k + mk / 12, n - k - mk / 12
    ends = np.minimum(np.arange(1, int(np.ceil(h - 1e-9)) + 1), h)
    starts = np.append(0.0, ends[:-1])
    death = K_DC * np.sum((t.p(z, starts) - t.p(z, ends)) * v ** ends)
    endowment = mixte * K_DC * float(t.p(z, h)) * v ** h

    def annuity(age, start, length):
        pay = np.arange(int(np.ceil(n * f)) + 1) / f - start
        pay = pay[(pay >= -1e-9) & (pay < length - 1e-9)]
        return float(np.sum(t.p(age, pay) * v ** pay)) / f

    premiums = 0.0 if SPP else (1 - lambda_ / 100) * (COT_EP_NET + COT_DC / (1 + ta)) * annuity(z, k + mk / 12, h)
    costs = 0.0 if (gamma_op == 1 and SPP) else gamma * K_DC * float(np.sum(t.p(z, starts) * v ** starts))
    zillmer = 0.0 if SPP or n <= 0 else alpha / 100 * K_DC * annuity(z, k + mk / 12, h) / annuity(x, 0, n)
    return float(death + endowment + costs - premiums - zillmer)
