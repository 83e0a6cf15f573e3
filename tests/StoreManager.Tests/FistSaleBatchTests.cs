/*
 * Runs FistSaleBatch's sheet import end to end. A copy of the sample workbook, with an extra blank
 * row, is fed to ExcelOp on a worker thread. The duplicate-check and insert SQL are placed in the
 * config for the run only. Afterward the druginfo table and column 7 of the saved sheet are read
 * back to check each row's outcome.
 */
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using ClosedXML.Excel;
using Xunit;

namespace StoreManager.Tests
{
    [Collection("store")]
    public class FistSaleBatchTests
    {
        private readonly StoreFixture fixture;

        public FistSaleBatchTests(StoreFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ExcelOp_creates_the_new_drugs_and_writes_each_row_result_into_the_sheet()
        {
            // the sample sheet: a new drug, a blank row, a code the ERP holds already, a code too long for the drug table
            string sheetPath = Path.Combine(fixture.DataDir, "firstsale.xlsx");
            using (XLWorkbook sample = new XLWorkbook(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "firstsale-sample.xlsx")))
            {
                // The blank row is made here rather than kept in the sample file; the rows from 3
                // on move down one, which is why the result checks read rows 2 to 5.
                sample.Worksheet(1).Row(3).InsertRowsAbove(1);
                sample.SaveAs(sheetPath);
            }
            SysConfigManager config = SysConfigManager.Instance;
            // The test relies on VAL_drugCode and the other VAL_ names being filled from each
            // sheet row; a hit from this select marks the row as a duplicate.
            config.WriteConfigData("FistSaleBatchSameSql", "select drugcode from druginfo where drugcode = 'VAL_drugCode'");
            config.WriteConfigData("FistSaleBatchSql", "insert into druginfo(drugcode, drugname, spec, maker, unit) values('VAL_drugCode', 'VAL_drugName', 'VAL_spec', 'VAL_maker', 'VAL_unit')");
            try
            {
                // as OpenFileToGetExcel does once a file is chosen: the tip box, then the worker thread
                FistSaleBatch batch = new FistSaleBatch();
                // Reflection sets the private filePath field, which skips the file dialog.
                typeof(FistSaleBatch).GetField("filePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(batch, sheetPath);
                Thread worker = new Thread(() =>
                {
                    typeof(FistSaleBatch).GetField("messageTipBox", BindingFlags.NonPublic | BindingFlags.Instance)
                        .SetValue(batch, new MessageTipBox("正在新建首营中...请稍等"));
                    batch.ExcelOp();
                }) { IsBackground = true };
                worker.Start();
                // A false result from Join fails the test instead of letting it hang, and
                // IsBackground keeps a stuck worker from holding the process open.
                Assert.True(worker.Join(60000), "ExcelOp did not finish");
            }
            finally
            {
                config.DeteleKey("FistSaleBatchSameSql");
                config.DeteleKey("FistSaleBatchSql");
            }

            Assert.Equal("板蓝根颗粒", StoreFixture.Query("select drugname from druginfo where drugcode = 'FS00001'").Rows[0][0]);
            Assert.Equal(0, StoreFixture.Query("select * from druginfo where drugcode like 'FS-CODE%'").Rows.Count);
            using (XLWorkbook book = new XLWorkbook(sheetPath))
            {
                IXLWorksheet sheet = book.Worksheet(1);
                // Column 7 gets the result text: success for the new drug, nothing for the blank
                // row, duplicate for the held code, and failure for the rejected insert.
                Assert.Equal("成功", sheet.Cell(2, 7).GetString());
                Assert.Equal("", sheet.Cell(3, 7).GetString());
                Assert.Equal("重复", sheet.Cell(4, 7).GetString());
                Assert.Equal("失败", sheet.Cell(5, 7).GetString());
            }
        }
    }
}
