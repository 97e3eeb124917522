"""Builds Actu.xlsx, the regulatory tables workbook, once from the CSV tables (see their SOURCES.md).

Usage: python3 make_workbook.py ../../../../shared/tables Actu.xlsx
Each CSV becomes one sheet of the same name (bcac2010_ dropped); an empty cell stays empty.
"""
import csv, os, sys
from openpyxl import Workbook

source, target = sys.argv[1], sys.argv[2]
wb = Workbook()
wb.remove(wb.active)
for name in sorted(os.listdir(source)):
    if not name.endswith(".csv"):
        continue
    ws = wb.create_sheet(name[:-4].replace("bcac2010_", ""))
    with open(os.path.join(source, name), newline="", encoding="utf-8") as f:
        for k, row in enumerate(csv.reader(f, delimiter=";")):
            ws.append([cell if k == 0 else (int(cell) if cell else None) for cell in row])
wb.save(target)
