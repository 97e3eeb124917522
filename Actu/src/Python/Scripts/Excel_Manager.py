"""Opens the regulatory tables workbook for Actu_Functions (openpyxl, read-only, values).

The open workbook is held at class level: the add-in closes it through a new ExcelManager.
"""
from openpyxl import load_workbook


class ExcelManager:
    workbook = None

    def initialize(self):
        ExcelManager.workbook = None

    def open_workbook(self, path):
        ExcelManager.workbook = load_workbook(path, read_only=True, data_only=True)
        return ExcelManager.workbook

    def close_workbook(self):
        if ExcelManager.workbook is not None:
            ExcelManager.workbook.close()
        ExcelManager.workbook = None

    def quit_excel(self):
        ExcelManager.workbook = None
