"""Cash flows of the Actu_Functions guarantees: the expected (undiscounted) payments of each, summed by
period of 12/per_cf months from the valuation date, from the same payment schedule as its value."""
import inspect
import numpy as np
import Actu_Functions as af


def _cash_flow(schedule, value):
    """CF_F(<arguments of F>, per_cf=12, check=False): one row of per-period sums, or with check = True
    F's value minus the payments each discounted at its own time."""
    def cf(*args):
        *args, per_cf, check = args
        t, amounts, discounts = schedule(*args)
        if check:
            return np.array([[value(*args) - float(np.sum(amounts * discounts))]])
        if len(t) == 0:
            return np.zeros((1, 1))
        periods = np.floor(t * per_cf + 1e-9).astype(int)
        return np.bincount(periods, weights=amounts)[None, :]
    signature = inspect.signature(value)
    cf.__signature__ = signature.replace(parameters=list(signature.parameters.values()) + [
        inspect.Parameter(name, inspect.Parameter.POSITIONAL_OR_KEYWORD, default=default)
        for name, default in (("per_cf", 12), ("check", False))])
    return cf


CF_ax_interpole = _cash_flow(af._F_ax, af.ax_interpole)
CF_axn_interpole = _cash_flow(af._F_axn, af.axn_interpole)
CF_axy_interpole = _cash_flow(af._F_axy, af.axy_interpole)
CF_g_Ax_interpole = _cash_flow(af._F_Ax, af.g_Ax_interpole)
CF_g_Ax_n_interpole = _cash_flow(af._F_Ax_temp, af.g_Ax_temp_interpole)
CF_g_Axy_interpole = _cash_flow(af._F_Axy, af.g_Axy_interpole)
CF_ax_flex = _cash_flow(af._F_RT, af.P_RT_interpole)
CF_P_RT_XY_interpole = _cash_flow(af._F_RT_XY, af.P_RT_XY_interpole)
CF_P_RE = _cash_flow(af._F_RE, af.P_RE)
CF_P_IJ_interpole = _cash_flow(af._F_IJ, af.P_IJ_interpole)
CF_P_INV_interpole = _cash_flow(af._F_INV, af.P_INV_interpole)
CF_P_REA_interpole = _cash_flow(af._F_REA, af.P_REA_interpole)
CF_P_INV_CRET_EA_interpole = _cash_flow(af._F_INV_CRET, af.P_INV_CRET_EA)
CF_P_DC_INV_interpole = _cash_flow(af._F_DC_INV, af.P_DC_INV_interpole)
CF_P_RT_DC_INV_interpole = _cash_flow(af._F_RT_DC_INV, af.P_RT_DC_INV_interpole)
CF_P_RE_DC_INV_interpole = _cash_flow(af._F_RE_DC_INV, af.P_RE_DC_INV_interpole)
CF_P_DC_IJ_interpole = _cash_flow(af._F_DC_IJ, af.P_DC_IJ_interpole)
CF_P_RT_DC_IJ_interpole = _cash_flow(af._F_RT_DC_IJ, af.P_RT_DC_IJ_interpole)
CF_P_RE_DC_IJ_interpole = _cash_flow(af._F_RE_DC_IJ, af.P_RE_DC_IJ_interpole)
