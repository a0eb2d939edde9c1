/*
 * Exercises the sale tab of the main window through its form, barcode box, grid, context menu and
 * payment fields. It covers building the item list, the line-sum arithmetic for quantity,
 * discount, markup and rounding, and printing sale, purchase and return receipts through
 * KkmServer. Unless a test sets a field first, AddFromForm adds one item of quantity 1 at 1000.
 * Receipt tests check the text returned by Click and the FiscalCheck XML the server received. In
 * that XML, quantities and percentages are scaled by 1000 and money is sent as whole Bills. Return
 * tests fill the parent-receipt fields by hand, through FillReturn or from QR text, and answer
 * each dialog in turn through Click's DialogResult arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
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
                // 3 × 1000 less 10% gives the 2700 line sum asserted below.
                w.Field<NumericUpDown>("Кол-во:").Value = 3;
                w.Field<NumericUpDown>("Цена:").Value = 1000;
                w.Field<NumericUpDown>("Скидка %:").Value = 10;
                w.AddFromForm();

                Assert.Equal(1, w.Grid.Rows.Count);
                Assert.Equal(2700m, (decimal)w.Grid.Rows[0].Cells["Sum"].Value);
                Assert.Equal("2700,00 тенге", w.Field<Label>("ИТОГО:").Text);
                // Adding an item resets quantity to 1 and discount to 0 for the next one.
                Assert.Equal(1, w.Field<NumericUpDown>("Кол-во:").Value);
                Assert.Equal(0, w.Field<NumericUpDown>("Скидка %:").Value);

                // Editing Qty through the grid's editing control recomputes the row, 2 × 1000 ×
                // 0.9 = 1800, and the total follows.
                w.Grid.CurrentCell = w.Grid.Rows[0].Cells["Qty"];
                w.Grid.BeginEdit(true);
                w.Grid.EditingControl.Text = "2";
                w.Grid.EndEdit();
                Assert.Equal(1800m, (decimal)w.Grid.Rows[0].Cells["Sum"].Value);
                Assert.Equal("1800,00 тенге", w.Field<Label>("ИТОГО:").Text);
            }
        }

        [Fact]
        public void RoundsLineSumByRuleAndPrefersDiscountToMarkup()
        {
            using (Window w = new Window())
            {
                // Adds one item at 999.99 with 5% markup under the given rounding rule and flag,
                // and returns its line sum; quantity is 1 each time because adding resets it.
                Func<int, bool, decimal, decimal> add = (rule, round, discount) => {
                    w.Field<ComboBox>("Правило:").SelectedIndex = rule;
                    w.Find<CheckBox>("Округлять сумму").Checked = round;
                    w.Field<NumericUpDown>("Цена:").Value = 999.99m;
                    w.Field<NumericUpDown>("Скидка %:").Value = discount;
                    w.Field<NumericUpDown>("Наценка %:").Value = 5;
                    w.AddFromForm();
                    return (decimal)w.Grid.Rows[w.Grid.Rows.Count - 1].Cells["Sum"].Value;
                };
                // 999.99 × 1.05 = 1049.9895. Rule 0 rounds it to hundredths (1049.99) and rule 1
                // to a whole number (1050); with rounding off, 1049.9895 is kept.
                Assert.Equal(1049.99m, add(0, true, 0));
                Assert.Equal(1050m, add(1, true, 0));
                Assert.Equal(1049.9895m, add(1, false, 0));
                // With both discount and markup set, only the discount applies: 999.99 × 0.9 =
                // 899.991, rounded to 899.99.
                Assert.Equal(899.99m, add(0, true, 10));
                // 1049.99 + 1050 + 1049.9895 + 899.99 = 4049.9695, shown with two decimals as
                // 4049,97.
                Assert.Equal("4049,97 тенге", w.Field<Label>("ИТОГО:").Text);
            }
        }

        [Fact]
        public void AddsItemByBarcodeButtonOrEnterButNotEmpty()
        {
            using (Window w = new Window())
            {
                TextBox barcode = w.Field<TextBox>("Штрихкод товара:");
                barcode.Text = "4600000000001";
                w.Click(w.Find<Button>("ДОБАВИТЬ"));
                barcode.Text = "12345678";
                // Enter adds the barcode the same way as the button, and then empties the box.
                w.PressEnter(barcode);
                Assert.Equal("", barcode.Text);
                // A whitespace-only barcode is refused both by the button and by Enter, so the
                // grid keeps its two rows, 1000 each for the 2000 total.
                barcode.Text = " ";
                w.Click(w.Find<Button>("ДОБАВИТЬ"));
                w.PressEnter(barcode);

                Assert.Equal(new object[] { "4600000000001", "12345678" }, w.Grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Barcode"].Value));
                // A barcode item gets an empty-string Ntin cell, not null.
                Assert.Equal("", w.Grid.Rows[0].Cells["Ntin"].Value);
                Assert.Equal("2000,00 тенге", w.Field<Label>("ИТОГО:").Text);
            }
        }

        [Fact]
        public void RemovesSelectedItemByButtonAndMenu()
        {
            using (Window w = new Window())
            {
                // Sums 100, 200 and 300 total 600. Removing row 1 leaves 400, and removing row 0
                // from the context menu leaves only the 300 item.
                foreach (int price in new[] { 100, 200, 300 })
                {
                    w.Field<NumericUpDown>("Цена:").Value = price;
                    w.AddFromForm();
                }
                w.Grid.ClearSelection();
                w.Grid.Rows[1].Selected = true;
                w.Click("УДАЛИТЬ");
                Assert.Equal("400,00 тенге", w.Field<Label>("ИТОГО:").Text);
                w.Grid.ClearSelection();
                w.Grid.Rows[0].Selected = true;
                // Single fails the test unless the menu has exactly one item captioned Удалить.
                w.Grid.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Удалить").PerformClick();

                Assert.Equal(300m, (decimal)w.Grid.Rows.Cast<DataGridViewRow>().Single().Cells["Price"].Value);
                Assert.Equal("300,00 тенге", w.Field<Label>("ИТОГО:").Text);
            }
        }

        [Fact]
        public void ClearsAllItemsOnlyAfterYes()
        {
            using (Window w = new Window())
            {
                w.AddFromForm();
                // After a No answer the click returns only the question, and the row stays.
                Assert.Equal("Очистить весь список товаров?", w.Click("ОЧИСТИТЬ ВСЕ", DialogResult.No));
                Assert.Equal(1, w.Grid.Rows.Count);
                w.Click("ОЧИСТИТЬ ВСЕ", DialogResult.Yes);
                Assert.Equal(0, w.Grid.Rows.Count);
                Assert.Equal("0,00 тенге", w.Field<Label>("ИТОГО:").Text);
                Assert.Contains("Список товаров очищен", w.Log.Text);
            }
        }

        [Fact]
        public void ClampsOnlyFocusedPaymentToTotal()
        {
            using (Window w = new Window())
            {
                w.AddFromForm();
                NumericUpDown cash = w.Field<NumericUpDown>("Наличные:");
                // The total is 1000 and the card takes 300, leaving 700 for cash.
                w.Field<NumericUpDown>("Картой:").Value = 300;
                // A cash value set while the field lacks focus is not clamped, so 900 is kept
                // although 900 + 300 exceeds the total.
                cash.Value = 900;
                Assert.Equal(900, cash.Value);
                // DoEvents lets the focus change land; once focused, 950 is cut to 1000 − 300 =
                // 700.
                cash.Focus();
                Application.DoEvents();
                cash.Value = 950;
                Assert.Equal(700, cash.Value);
            }
        }

        [Fact]
        public void PrintsSaleReceiptAndLogsCopyWithMaskedPassword()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // The line sum is 3 × 1000 × 0.9 = 2700. Of the 3000 paid in cash, the server
                // treats 300 as change and adds 2700 to its balance.
                w.Field<NumericUpDown>("Кол-во:").Value = 3;
                w.Field<NumericUpDown>("Скидка %:").Value = 10;
                w.AddFromForm();
                w.Field<NumericUpDown>("Наличные:").Value = 3000;
                Assert.Equal("ПРОДАЖА УСПЕШНО ВЫПОЛНЕНА!\n\nНомер чека: 1", w.Click("ПРОБИТЬ ЧЕК"));

                XElement check = w.Sent("FiscalCheck");
                Assert.Equal("OPERATION_SELL", (string)check.Element("Operation"));
                XElement item = check.Element("Commodity").Element("Item");
                // Quantity goes out times 1000 (3 → 3000) and the discount percent times 1000 (10
                // → 10000). The server divides them back by 1000 and 100000.
                Assert.Equal("3000", (string)item.Element("Quantity"));
                Assert.Equal("1000", (string)item.Element("Price").Element("Bills"));
                Assert.Equal("10000", (string)item.Element("DiscountPercent"));
                XElement payment = check.Element("Payments").Element("Payment");
                Assert.Equal("PAYMENT_CASH", (string)payment.Element("Paymenttype"));
                Assert.Equal("3000", (string)payment.Element("Sum").Element("Bills"));
                // A successful sale empties the grid and the cash field.
                Assert.Equal(0, w.Grid.Rows.Count);
                Assert.Equal(0, w.Field<NumericUpDown>("Наличные:").Value);

                // The newest file in the Logs folder beside the executable is taken as this sale's
                // log and deleted after reading.
                string log = Directory.GetFiles(Application.StartupPath + "\\Logs").OrderBy(File.GetLastWriteTimeUtc).Last();
                string logged = File.ReadAllText(log);
                File.Delete(log);
                string sent = w.Device.Received.Last(r => r.Contains("<FiscalCheck>"));
                // The log must match the received request character for character, except that the
                // password is replaced by ***.
                Assert.Equal(sent.Replace("<Password>root</Password>", "<Password>***</Password>"), logged);
                Assert.DoesNotContain("root", logged);
            }
        }

        [Fact]
        public void FiscalCheckCarriesItemFieldsClisheAndPeriphery()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Receipt type index 2 is sent as OPERATION_BUY.
                w.Field<ComboBox>("Тип чека:").SelectedIndex = 2;
                w.Find<CheckBox>("Печатать штрихкод").Checked = true;
                TextBox barcode = w.Field<TextBox>("Штрихкод товара:");
                // With barcode printing on, these 13-, 8-, 12- and 5-digit codes get BarcodeItem
                // types 2, 3, 0 and 8 as asserted below; the form item added after them gets none.
                foreach (string code in new[] { "4600000000001", "12345678", "123456789012", "12345" })
                {
                    barcode.Text = code;
                    w.PressEnter(barcode);
                }
                // 1.5 × 999.99 × 1.05 = 1574.98425, rounded to 1574.98; adding the four 1000
                // barcode items gives 5574.98, matched by the card payment.
                w.Field<NumericUpDown>("Кол-во:").Value = 1.5m;
                w.Field<NumericUpDown>("Цена:").Value = 999.99m;
                w.Field<NumericUpDown>("Наценка %:").Value = 5;
                w.Field<TextBox>("NTIN код:").Text = "4870000000002";
                w.AddFromForm();
                // The blank middle line is dropped, so two clishe strings are sent.
                w.Field<TextBox>("Строки клише:").Text = "Магазин\r\n\r\nул. Примерная";
                w.Find<CheckBox>("Отрезать бумагу").Checked = false;
                w.Field<NumericUpDown>("Картой:").Value = 5574.98m;
                Assert.StartsWith("ПОКУПКА УСПЕШНО ВЫПОЛНЕНА!", w.Click("ПРОБИТЬ ЧЕК"));

                XElement check = w.Sent("FiscalCheck");
                Assert.Equal("OPERATION_BUY", (string)check.Element("Operation"));
                XElement[] items = check.Element("Commodity").Elements("Item").ToArray();
                Assert.Equal(new[] { "2", "3", "0", "8", null }, items.Select(i => (string)i.Element("BarcodeItem")?.Element("Type")));
                Assert.Null(items[0].Element("NtinItem"));
                Assert.Equal("1500", (string)items[4].Element("Quantity"));
                // Only the whole part of 999.99 goes into Bills, and the 5% markup is sent as 5000
                // with no DiscountPercent.
                Assert.Equal("999", (string)items[4].Element("Price").Element("Bills"));
                Assert.Equal("5000", (string)items[4].Element("MarkupPercent"));
                Assert.Null(items[4].Element("DiscountPercent"));
                Assert.Equal("4870000000002", (string)items[4].Element("NtinItem").Element("Value"));
                Assert.Equal(new[] { "Магазин", "ул. Примерная" }, check.Element("ClisheStrings").Elements("String").Select(s => (string)s));
                // Cut follows the unchecked box, while Drawer is sent as true for this card-paid
                // purchase.
                Assert.Equal("false", (string)check.Element("Perifery").Element("Cut"));
                Assert.Equal("true", (string)check.Element("Perifery").Element("Drawer"));
                Assert.Equal("PAYMENT_CARD", (string)check.Element("Payments").Element("Payment").Element("Paymenttype"));

                // The first receipt emptied the grid, so this one holds a single barcode item, now
                // sent without BarcodeItem.
                w.Find<CheckBox>("Печатать штрихкод").Checked = false;
                barcode.Text = "4600000000001";
                w.PressEnter(barcode);
                w.Field<NumericUpDown>("Картой:").Value = 1000;
                w.Click("ПРОБИТЬ ЧЕК");
                Assert.Null(w.Sent("FiscalCheck").Element("Commodity").Element("Item").Element("BarcodeItem"));
            }
        }

        [Fact]
        public void RefusesReceiptWithoutItemsOrPaymentAndShowsDeviceError()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Missing items are reported before missing payment, and neither case posts a
                // request.
                Assert.StartsWith("Нет товаров для продажи/возврата!", w.Click("ПРОБИТЬ ЧЕК"));
                w.AddFromForm();
                Assert.StartsWith("Заполните хотя бы один тип оплаты!", w.Click("ПРОБИТЬ ЧЕК"));
                Assert.Null(w.Sent("FiscalCheck"));
                w.Field<NumericUpDown>("Наличные:").Value = 500;
                // 500 cash against a 1000 total makes the server answer 52 (paid below total on a
                // sale); the form shows the code and keeps the item.
                Assert.Equal("ОШИБКА ККМ:\n\nКод: 52\nНедостаточно суммы для оплаты по чеку.", w.Click("ПРОБИТЬ ЧЕК"));
                Assert.Equal(1, w.Grid.Rows.Count);
            }
        }

        /// <summary>
        /// Selects a receipt type, adds one default item of 1000 and fills the three required
        /// parent fields, with the amount typed as 1500,75.
        /// </summary>
        private static void FillReturn(Window w, int operation)
        {
            w.Field<ComboBox>("Тип чека:").SelectedIndex = operation;
            w.AddFromForm();
            w.Field<TextBox>("Фискальный признак:*").Text = "1234567890";
            w.Field<TextBox>("РНМ ККМ (КГД):*").Text = "010101234567";
            w.Field<TextBox>("Сумма чека основания:*").Text = "1500,75";
        }

        [Fact]
        public void SaleReturnSendsParentAndOnePaymentType()
        {
            using (Window w = new Window())
            {
                w.Connect();
                FillReturn(w, 1);
                // The parent date is sent as dd.MM.yyyy HH:mm:ss, as the DataTime assertion shows.
                w.Field<DateTimePicker>("Дата и время чека:*").Value = new DateTime(2024, 1, 15, 12, 30, 45);
                w.Field<ComboBox>("Тип оплаты (один):").SelectedIndex = 1;
                // The three answers go to this return's dialogs in order, the first of which is
                // the online-mode notice.
                string shown = w.Click("ПРОБИТЬ ЧЕК", DialogResult.Yes, DialogResult.OK, DialogResult.Yes);
                Assert.StartsWith("Выбран ОНЛАЙН режим возврата!", shown);
                Assert.Contains("ВОЗВРАТ ПРОДАЖИ УСПЕШНО ВЫПОЛНЕНА!\n\nНомер чека: 1", shown);

                XElement check = w.Sent("FiscalCheck");
                Assert.Equal("OPERATION_SELL_RETURN", (string)check.Element("Operation"));
                XElement parent = check.Element("Parent");
                Assert.Equal("1234567890", (string)parent.Element("FiscalSign"));
                Assert.Equal("15.01.2024 12:30:45", (string)parent.Element("DataTime"));
                Assert.Equal("010101234567", (string)parent.Element("KgdKkmId"));
                // Only the whole part of 1500,75 goes into Total/Bills, and IsOffline is 0 because
                // the offline box is unchecked.
                Assert.Equal("1500", (string)parent.Element("Total").Element("Bills"));
                Assert.Equal("0", (string)parent.Element("IsOffline"));
                // With a single payment type chosen, the whole 1000 return sum goes out as one
                // card Payment.
                XElement payment = check.Element("Payments").Elements("Payment").Single();
                Assert.Equal("PAYMENT_CARD", (string)payment.Element("Paymenttype"));
                Assert.Equal("1000", (string)payment.Element("Sum").Element("Bills"));
                Assert.Equal(0, w.Grid.Rows.Count);
            }
        }

        [Fact]
        public void ReturnListsMissingFieldsAndStopsWhenModeIsNotConfirmed()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Index 3 selects a purchase return; with the parent fields empty, the click lists
                // all three.
                w.Field<ComboBox>("Тип чека:").SelectedIndex = 3;
                w.AddFromForm();
                Assert.Contains("- Фискальный признак\n- РНМ ККМ (КГД)\n- Сумма чека основания\n", w.Click("ПРОБИТЬ ЧЕК"));
                FillReturn(w, 3);
                w.Find<CheckBox>("Автономный режим").Checked = true;
                // With offline mode checked the first dialog names the АВТОНОМНЫЙ mode, and a No
                // answer stops before any FiscalCheck is posted.
                Assert.StartsWith("Выбран АВТОНОМНЫЙ режим возврата!", w.Click("ПРОБИТЬ ЧЕК", DialogResult.No));
                Assert.Null(w.Sent("FiscalCheck"));
            }
        }

        [Fact]
        public void MixedReturnOffersToCorrectShortfallIntoCash()
        {
            using (Window w = new Window())
            {
                w.Connect();
                FillReturn(w, 3);
                w.Find<CheckBox>("Использовать смешанную оплату").Checked = true;
                // Mixed payment has its own second set of payment fields, hence index 1 in the
                // Картой: lookup.
                w.Field<NumericUpDown>("Картой:", 1).Value = 700;
                // Card 700 against a 1000 return leaves 300 short; the second answer, No, declines
                // the correction and nothing is sent.
                Assert.Contains("Сумма возврата: 1000,00 тенге\nСумма оплаты: 700,00 тенге", w.Click("ПРОБИТЬ ЧЕК", DialogResult.Yes, DialogResult.No));
                Assert.Null(w.Sent("FiscalCheck"));
                // Yes to the correction moves the 300 shortfall into the cash field, so the
                // receipt carries cash 300 and card 700. The server adds that 300 to its balance
                // for a purchase return.
                Assert.Contains("ВОЗВРАТ ПОКУПКИ УСПЕШНО ВЫПОЛНЕНА!", w.Click("ПРОБИТЬ ЧЕК", DialogResult.Yes, DialogResult.Yes, DialogResult.OK, DialogResult.No));
                Assert.Equal(300, w.Field<NumericUpDown>("Наличными:").Value);
                Assert.Equal(new[] { "PAYMENT_CASH 300", "PAYMENT_CARD 700" }, w.Sent("FiscalCheck").Element("Payments").Elements("Payment")
                    .Select(p => (string)p.Element("Paymenttype") + " " + (string)p.Element("Sum").Element("Bills")));
                // The item is still in the grid, so the next click resends the same 1000 return.
                Assert.Equal(1, w.Grid.Rows.Count);

                // Card 1500 exceeds the 1000 return sum and the form refuses it, so the server
                // still holds only one FiscalCheck.
                w.Field<NumericUpDown>("Картой:", 1).Value = 1500;
                Assert.EndsWith("Сумма картой и мобильными превышает сумму возврата!", w.Click("ПРОБИТЬ ЧЕК", DialogResult.Yes, DialogResult.Yes));
                Assert.Equal(1, w.Device.Received.Count(r => r.Contains("<FiscalCheck>")));
            }
        }

        [Fact]
        public void LoadsReturnDataFromQueryQrOnEnter()
        {
            using (Window w = new Window())
            {
                w.Field<ComboBox>("Тип чека:").SelectedIndex = 1;
                w.Find<CheckBox>("Автономный режим").Checked = true;
                TextBox qr = w.Field<TextBox>("QR код с чека:");
                // In this query form, i fills the fiscal sign, f the RNM and s the amount, written
                // with a dot. t fills the date, written as yyyyMMddTHHmmss.
                qr.Text = "?i=1234567890&f=010101234567&s=1500.50&t=20240115T123045";
                Assert.StartsWith("Данные для возврата загружены!", w.PressEnter(qr));
                Assert.Equal("", qr.Text);
                Assert.Equal("1234567890", w.Field<TextBox>("Фискальный признак:*").Text);
                Assert.Equal("010101234567", w.Field<TextBox>("РНМ ККМ (КГД):*").Text);
                Assert.Equal("1500,50", w.Field<TextBox>("Сумма чека основания:*").Text);
                Assert.Equal(new DateTime(2024, 1, 15, 12, 30, 45), w.Field<DateTimePicker>("Дата и время чека:*").Value);
                // Loading a query-form QR unchecks offline mode and leaves the receipt type as it
                // was.
                Assert.False(w.Find<CheckBox>("Автономный режим").Checked);
                Assert.Equal(1, w.Field<ComboBox>("Тип чека:").SelectedIndex);
            }
        }

        [Fact]
        public void LoadsReturnDataFromSlashQr()
        {
            using (Window w = new Window())
            {
                w.Field<ComboBox>("Тип чека:").SelectedIndex = 3;
                w.Field<TextBox>("РНМ ККМ (КГД):*").Text = "010101234567";
                // In the slash form, the text after "ФП:" gives the fiscal sign, followed by date
                // and amount. It has no RNM, and loading it clears the RNM field and checks
                // offline mode.
                w.Field<TextBox>("QR код с чека:").Text = "ФП: 1234567890 / 15.01.2024 12:30:45 / 1500";
                Assert.StartsWith("Данные для возврата загружены!", w.Click("ЗАГРУЗИТЬ ДАННЫЕ С QR"));
                Assert.Equal("1234567890", w.Field<TextBox>("Фискальный признак:*").Text);
                Assert.Equal(new DateTime(2024, 1, 15, 12, 30, 45), w.Field<DateTimePicker>("Дата и время чека:*").Value);
                Assert.Equal("1500,00", w.Field<TextBox>("Сумма чека основания:*").Text);
                Assert.Equal("", w.Field<TextBox>("РНМ ККМ (КГД):*").Text);
                Assert.True(w.Find<CheckBox>("Автономный режим").Checked);
                Assert.Equal(3, w.Field<ComboBox>("Тип чека:").SelectedIndex);

                w.Field<TextBox>("Сумма чека основания:*").Text = "0.00";
                // With the amount reset to 0.00, text holding only a sum after "Итого:" still
                // fills the amount, as 15000,00.
                w.Field<TextBox>("QR код с чека:").Text = "Итого: 15000 тенге";
                w.Click("ЗАГРУЗИТЬ ДАННЫЕ С QR");
                Assert.Equal("15000,00", w.Field<TextBox>("Сумма чека основания:*").Text);
            }
        }

        [Fact]
        public void ClearsReturnDataOnlyAfterYes()
        {
            using (Window w = new Window())
            {
                FillReturn(w, 1);
                w.Find<CheckBox>("Использовать смешанную оплату").Checked = true;
                // Mixed payment and a card amount are set so that the clear can be seen to reset
                // them too.
                w.Field<NumericUpDown>("Картой:", 1).Value = 500;
                w.Click("ОЧИСТИТЬ ВСЕ ДАННЫЕ", DialogResult.No);
                Assert.Equal("1234567890", w.Field<TextBox>("Фискальный признак:*").Text);
                // Only a Yes clears; the returned text holds the question and then the result, and
                // the amount goes back to 0.00 with a dot.
                Assert.Equal("Очистить все данные для возврата?\nДанные для возврата очищены!", w.Click("ОЧИСТИТЬ ВСЕ ДАННЫЕ", DialogResult.Yes));
                Assert.Equal("", w.Field<TextBox>("Фискальный признак:*").Text);
                Assert.Equal("", w.Field<TextBox>("РНМ ККМ (КГД):*").Text);
                Assert.Equal("0.00", w.Field<TextBox>("Сумма чека основания:*").Text);
                Assert.False(w.Find<CheckBox>("Использовать смешанную оплату").Checked);
                Assert.Equal(0, w.Field<NumericUpDown>("Картой:", 1).Value);
            }
        }
    }
}
