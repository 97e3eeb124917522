"""Actuarial functions of the Actu add-in, on the regulatory tables of Actu.xlsx."""
import numpy as np
from Excel_Manager import ExcelManager

# sheet name -> (header row, float array of the rows below it, NaN for an empty cell)
_tables = {}


def _load_tables():
    """Reads every sheet of the open workbook into numpy arrays kept in the module."""
    if ExcelManager.workbook is None:
        raise Exception("le classeur des tables réglementaires n'est pas ouvert")
    _tables.clear()
    for ws in ExcelManager.workbook.worksheets:
        rows = list(ws.iter_rows(values_only=True))
        _tables[ws.title] = (rows[0], np.array([[np.nan if v is None else float(v) for v in row] for row in rows[1:]]))
