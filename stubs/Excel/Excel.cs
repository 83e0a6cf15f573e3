// Stand-in for Microsoft Excel's automation interface (Microsoft.Office.Interop.Excel): Excel is a host
// program that cannot run here. It has only the members that StoreManager's FistSaleBatch calls, and it
// hands the reading and writing of the .xlsx workbook on to ClosedXML.
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool AlertBeforeOverwriting { get; set; }
        public Workbooks Workbooks { get; private set; }
        public Workbook ActiveWorkbook { get; internal set; }

        /// <summary>
        /// This stub only drops the active workbook, while Excel also closes its own process.
        /// </summary>
        public void Quit()
        {
            ActiveWorkbook = null;
        }
    }

    public class Workbooks
    {
        private readonly Application application;

        internal Workbooks(Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Every argument but Filename is ignored in this stub, while Excel honours them, for
        /// example ReadOnly and Password.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            Workbook workbook = new Workbook(Filename);
            application.ActiveWorkbook = workbook;
            return workbook;
        }
    }

    public class Workbook
    {
        private readonly XLWorkbook book;
        private readonly string fileName;

        internal Workbook(string fileName)
        {
            this.fileName = fileName;
            // ClosedXML reads the source stream again when it saves, so it stays open
            book = new XLWorkbook(new MemoryStream(File.ReadAllBytes(fileName)));
            Worksheets = new Sheets(book);
        }

        public Sheets Worksheets { get; private set; }

        /// <summary>ClosedXML reads and writes only .xlsx workbooks.</summary>
        public XlFileFormat FileFormat
        {
            get { return XlFileFormat.xlOpenXMLWorkbook; }
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout)
        {
            string path = Filename as string ?? fileName;
            // ClosedXML reads the stream it last saved to when it saves again, so that one stays open too
            MemoryStream stream = new MemoryStream();
            book.SaveAs(stream);
            File.WriteAllBytes(path, stream.ToArray());
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (SaveChanges is bool && (bool)SaveChanges)
            {
                SaveAs(Filename as string ?? fileName, FileFormat, null, null, null, null,
                    XlSaveAsAccessMode.xlNoChange, null, null, null, null);
            }
            book.Dispose();
        }
    }

    public class Sheets
    {
        private readonly XLWorkbook book;

        internal Sheets(XLWorkbook book)
        {
            this.book = book;
        }

        /// <summary>Sheets are numbered from 1, as in Excel.</summary>
        public object this[object index]
        {
            // An index that is not an int throws a cast error here, while Excel also accepts a
            // sheet name.
            get { return new Worksheet(book.Worksheet((int)index)); }
        }
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>The used range, taken from A1 to the last used row and column.</summary>
        public Range UsedRange
        {
            get
            {
                IXLCell last = sheet.LastCellUsed();
                int rows = last == null ? 0 : sheet.LastRowUsed().RowNumber();
                int columns = last == null ? 0 : sheet.LastColumnUsed().ColumnNumber();
                return new Range(sheet, 1, 1, rows, columns);
            }
        }

        public Range Cells
        {
            get { return new Range(sheet, 1, 1, 1048576, 16384); }
        }

        public Range Rows
        {
            get { return new Range(sheet, 1, 1, 1048576, 16384); }
        }
    }

    public class Range
    {
        private readonly IXLWorksheet sheet;
        private readonly int firstRow;
        private readonly int firstColumn;
        private readonly int rowCount;
        private readonly int columnCount;

        internal Range(IXLWorksheet sheet, int firstRow, int firstColumn, int rowCount, int columnCount)
        {
            this.sheet = sheet;
            this.firstRow = firstRow;
            this.firstColumn = firstColumn;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
        }

        public int Count
        {
            get { return rowCount * columnCount; }
        }

        public Range Rows
        {
            get { return new Range(sheet, firstRow, firstColumn, rowCount, 1); }
        }

        public Range Columns
        {
            get { return new Range(sheet, firstRow, firstColumn, 1, columnCount); }
        }

        /// <summary>A cell by row and column numbered from 1 inside this range.</summary>
        public Range this[object RowIndex, object ColumnIndex]
        {
            get { return new Range(sheet, firstRow + (int)RowIndex - 1, firstColumn + (int)ColumnIndex - 1, 1, 1); }
        }

        /// <summary>A whole row of this range, numbered from 1.</summary>
        public Range this[object RowIndex]
        {
            get { return new Range(sheet, firstRow + (int)RowIndex - 1, firstColumn, 1, columnCount); }
        }

        /// <summary>The value of the range's first cell: null when empty, a double for numbers and dates.</summary>
        public object Value2
        {
            // This stub reads only the first cell, while Excel gives a two-dimensional array for a
            // range of several cells.
            get
            {
                IXLCell cell = sheet.Cell(firstRow, firstColumn);
                if (cell.IsEmpty())
                {
                    return null;
                }
                switch (cell.DataType)
                {
                    case XLDataType.Number:
                        return cell.GetDouble();
                    case XLDataType.Boolean:
                        return cell.GetBoolean();
                    case XLDataType.DateTime:
                        return cell.GetDateTime().ToOADate();
                    default:
                        return cell.GetString();
                }
            }
            set
            {
                sheet.Cell(firstRow, firstColumn).Value = value;
            }
        }
    }
}
