using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Aura3Utility.Tests
{
    public class SaleTabTests
    {
        [Fact]
        public void AddsItemFromFormWithDiscount()
        {
            using (Window w = new Window())
            {
                w.Field<NumericUpDown>("Кол-во:").Value = 3;
                w.Field<NumericUpDown>("Цена:").Value = 1000;
                w.Field<NumericUpDown>("Скидка %:").Value = 10;
                w.Find<Button>("ДОБАВИТЬ", 1).PerformClick();

                DataGridView grid = w.All<DataGridView>().Single();
                Assert.Equal(1, grid.Rows.Count);
                Assert.Equal(2700m, (decimal)grid.Rows[0].Cells["Sum"].Value);
                Assert.Equal("2700,00 тенге", w.Field<Label>("ИТОГО:").Text);
                Assert.Equal(1, w.Field<NumericUpDown>("Кол-во:").Value);
                Assert.Equal(0, w.Field<NumericUpDown>("Скидка %:").Value);
            }
        }
    }
}
