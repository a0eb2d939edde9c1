/*
 * Drives the main window's device tab by clicking its buttons against a local KkmServer. Each test
 * checks two things: the text the user is shown and the XML commands the server received. The
 * shift, check number and cash assertions count on each new Window bringing a server whose state
 * starts at zero. Most tests call Connect first, because until a Status command succeeds every
 * device button answers "Не подключен к ККМ!". Error cases come from setting the server's
 * CoverOpen and PaperOut flags, or from typing a wrong password, which goes out with each later
 * command.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Aura3Utility.Tests
{
    public class DeviceTabTests
    {
        [Fact]
        public void ConnectsWithStatusCommand()
        {
            using (Window w = new Window())
            {
                // Connect gets past KkmServer's User and Password checks (codes 1 and 2) only
                // because the form sends Admin and root by default, as read back below.
                Assert.Equal("Подключение к ККМ успешно установлено!", w.Connect());
                XElement status = w.Sent("Status");
                Assert.Equal("Admin", (string)status.Element("User"));
                Assert.Equal("root", (string)status.Element("Password"));
                Assert.Equal("Статус: ПОДКЛЮЧЕН К ККМ", w.Status.Text);
                Assert.False(w.Find<Button>("ПОДКЛЮЧИТЬСЯ").Enabled);
                Assert.True(w.Find<Button>("ОТКЛЮЧИТЬ").Enabled);
            }
        }

        [Fact]
        public void StaysDisconnectedOnWrongPasswordOrPort()
        {
            using (Window w = new Window())
            {
                // A wrong password makes Status answer code 2, which the form reports as a plain
                // failure.
                w.Field<TextBox>("Пароль:").Text = "wrong";
                Assert.Equal("Не удалось подключиться к ККМ!", w.Connect());
                w.Field<TextBox>("Пароль:").Text = "root";
                // A non-numeric port takes the other failure branch, whose message starts with
                // "Ошибка подключения: ".
                w.Field<TextBox>("Порт:").Text = "порт";
                Assert.StartsWith("Ошибка подключения: ", w.Connect());
                Assert.Equal("Статус: НЕ ПОДКЛЮЧЕН", w.Status.Text);
                Assert.Equal("Не подключен к ККМ!", w.Click("СТАТУС ККМ"));
            }
        }

        [Fact]
        public void RefusesEveryDeviceCommandWhileDisconnected()
        {
            using (Window w = new Window())
            {
                // Captions are matched exactly, and a caption that matches no button is skipped
                // without failing, so this list must follow the form's texts.
                string[] commands = { "СТАТУС ККМ", "ОТКРЫТЬ СМЕНУ", "КОПИЯ ПОСЛЕДНЕГО ЧЕКА", "ТЕСТ ОФД", "ОТРЕЗКА БУМАГИ", "ОТКРЫТЬ ЯЩИК", "ЗВУКОВОЙ СИГНАЛ",
                    "ВНЕСЕНИЕ", "ИЗЪЯТИЕ", "X-ОТЧЕТ", "Z-ОТЧЕТ (ЗАКРЫТЬ СМЕНУ)", "ОТЧЕТ ПО КАССИРАМ", "ОТЧЕТ ПО СЕКЦИЯМ", "ПРОБИТЬ ЧЕК" };
                foreach (Button button in w.All<Button>().Where(b => commands.Contains(b.Text)))
                    Assert.Equal("Не подключен к ККМ!", w.Click(button));
                // An empty Received proves every refusal was made in the form, without a request
                // reaching the server.
                Assert.Empty(w.Device.Received);
            }
        }

        [Fact]
        public void DisconnectResetsPanel()
        {
            using (Window w = new Window())
            {
                w.Connect();
                w.Click("ОТКЛЮЧИТЬ");
                Assert.Equal("Статус: ОТКЛЮЧЕН", w.Status.Text);
                Assert.True(w.Find<Button>("ПОДКЛЮЧИТЬСЯ").Enabled);
                Assert.False(w.Find<Button>("ОТКЛЮЧИТЬ").Enabled);
                Assert.Equal("Не подключен к ККМ!", w.Click("ТЕСТ ОФД"));
            }
        }

        [Fact]
        public void PollingShowsOpenCoverAndNoPaperInRed()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // The flags change after Connect, so the red text can only come from a later
                // status poll.
                w.Device.CoverOpen = true;
                w.Device.PaperOut = true;
                Stopwatch clock = Stopwatch.StartNew();
                // DoEvents pumps the UI message queue so work queued on the form's thread can run;
                // after ten seconds the loop gives up and the assertion reports the stale text.
                while (!w.Status.Text.Contains("|") && clock.ElapsedMilliseconds < 10000)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("Статус: ПОДКЛЮЧЕН | КРЫШКА ОТКРЫТА! | НЕТ БУМАГИ!", w.Status.Text);
                Assert.Equal(Color.Red, w.Status.ForeColor);
            }
        }

        [Fact]
        public void CopiesLastReceiptFromBothTabs()
        {
            using (Window w = new Window())
            {
                w.Connect();
                Button[] copies = w.All<Button>().Where(b => b.Text == "КОПИЯ ПОСЛЕДНЕГО ЧЕКА").ToArray();
                // Before any receipt the server's check number is 0, so Repeat answers 24, shown
                // as "Ошибка!".
                Assert.Equal("Ошибка!", w.Click(copies[1]));
                w.AddFromForm();
                // One default item of 1000 paid with 1000 cash raises the check number to 1, after
                // which Repeat answers 0 from either button.
                w.Field<NumericUpDown>("Наличные:").Value = 1000;
                w.Click("ПРОБИТЬ ЧЕК");
                Assert.Equal("Последний чек перепечатан!", w.Click(copies[0]));
                Assert.Equal("Последний чек перепечатан!", w.Click(copies[1]));
                Assert.Equal("true", (string)w.Sent("Repeat").Element("Perifery").Element("Cut"));
            }
        }

        [Fact]
        public void ShowsKkmStatus()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // The default deposit adds 10000 to the server's balance; CashInOut opens no
                // shift, so the status below still shows shift closed and number 0.
                w.Click("ВНЕСЕНИЕ");
                string shown = w.Click("СТАТУС ККМ");
                Assert.Equal("=== СТАТУС ККМ ===\n\nРежим работы: ОНЛАЙН\nРегистрация: ЗАРЕГИСТРИРОВАН\nСмена: ЗАКРЫТА\nНомер смены: 0\n" +
                    "Номер последнего чека: 0\nСостояние бумаги: Есть\nКрышка принтера: ЗАКРЫТА\nДенежный ящик: ЗАКРЫТ\n" +
                    "Остаток в денежном ящике: 10000 тенге\n", shown);
                Assert.Equal(shown, w.Log.Text);
            }
        }

        [Fact]
        public void OpensShiftOnlyOnce()
        {
            using (Window w = new Window())
            {
                w.Connect();
                Assert.Equal("Смена успешно открыта!", w.Click("ОТКРЫТЬ СМЕНУ"));
                // A second OpenShift gets code 11 while the shift is open; the shift number stays
                // 1.
                Assert.Equal("Ошибка открытия смены!", w.Click("ОТКРЫТЬ СМЕНУ"));
                Assert.Contains("Смена: ОТКРЫТА\nНомер смены: 1\n", w.Click("СТАТУС ККМ"));
            }
        }

        [Fact]
        public void TestsOfdConnection()
        {
            using (Window w = new Window())
            {
                w.Connect();
                string shown = w.Click("ТЕСТ ОФД");
                Assert.Equal("=== ТЕСТ СВЯЗИ С ОФД ===\n\nИнтернет: ДОСТУПЕН\nСервер ОФД: ДОСТУПЕН\nРежим ККМ: ОНЛАЙН", shown);
                Assert.Equal(shown, w.Log.Text);
            }
        }

        [Fact]
        public void PeripheryPostsCutDrawerOrBeep()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // An empty string means a successful cut showed no message at all.
                Assert.Equal("", w.Click("ОТРЕЗКА БУМАГИ"));
                Assert.Equal(new[] { "true", "false", null }, Periphery(w));
                w.Click("ОТКРЫТЬ ЯЩИК");
                Assert.Equal(new[] { "false", "true", null }, Periphery(w));
                w.Click("ЗВУКОВОЙ СИГНАЛ");
                Assert.Equal(new[] { "false", "false", "2000" }, Periphery(w));
            }
        }

        /// <summary>
        /// Reads the latest Perifery request; the null-conditional turns a missing Beep into a null
        /// entry instead of throwing.
        /// </summary>
        private static string[] Periphery(Window w)
        {
            XElement sent = w.Sent("Perifery");
            return new[] { (string)sent.Element("Cut"), (string)sent.Element("Drawer"), (string)sent.Element("Beep")?.Element("Duration") };
        }

        [Fact]
        public void PeripheryErrorShowsItsMessage()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Only printing commands look at the printer flags, and a Perifery with Cut true
                // counts as printing, so PaperOut gives code 41.
                w.Device.PaperOut = true;
                Assert.Equal("Ошибка при отрезке бумаги!\nНевозможно выполнить команду из-за ошибки принтера.", w.Click("ОТРЕЗКА БУМАГИ"));
                // The drawer command does not print, and the password is checked before the
                // printer flags anyway, so this answers code 2.
                w.Field<TextBox>("Пароль:").Text = "wrong";
                Assert.Equal("Ошибка при открытии денежного ящика!\nНеверный пароль пользователя.", w.Click("ОТКРЫТЬ ЯЩИК"));
            }
        }

        [Fact]
        public void DepositsAndWithdrawsCash()
        {
            using (Window w = new Window())
            {
                w.Connect();
                Assert.Equal("ВНЕСЕНИЕ на сумму 10000,00 тенге выполнено успешно!", w.Click("ВНЕСЕНИЕ"));
                Assert.Equal("MONEY_PLACEMENT_DEPOSIT", (string)w.Sent("CashInOut").Element("Operation"));
                // The message shows 2500,50, but only the whole part 2500 goes into Sum/Bills;
                // 10000 − 2500 leaves the 7500 asserted below.
                w.Field<NumericUpDown>("Сумма:").Value = 2500.50m;
                Assert.Equal("ИЗЪЯТИЕ на сумму 2500,50 тенге выполнено успешно!", w.Click("ИЗЪЯТИЕ"));
                XElement sent = w.Sent("CashInOut");
                Assert.Equal("MONEY_PLACEMENT_WITHDRAWAL", (string)sent.Element("Operation"));
                Assert.Equal("2500", (string)sent.Element("Sum").Element("Bills"));
                Assert.Contains("Остаток в денежном ящике: 7500 тенге", w.Click("СТАТУС ККМ"));
            }
        }

        [Fact]
        public void WithdrawalBeyondBalanceShowsCode9()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // A fresh server holds 0 cash, so withdrawing the default amount fails the sum >
                // cashBalance test with code 9.
                Assert.Equal("Ошибка при выполнении ИЗЪЯТИЕ!\nНе хватает наличности в денежном ящике.", w.Click("ИЗЪЯТИЕ"));
            }
        }

        [Fact]
        public void PrintsReportsByType()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Report answers 24 without an open shift, so the shift is opened first to get
                // plain success messages.
                w.Click("ОТКРЫТЬ СМЕНУ");
                Assert.Equal("X-отчет успешно напечатан!", w.Click("X-ОТЧЕТ"));
                Assert.Equal("REPORT_X", (string)w.Sent("Report").Element("Type"));
                Assert.Equal("Отчет по кассирам успешно напечатан!", w.Click("ОТЧЕТ ПО КАССИРАМ"));
                Assert.Equal("REPORT_CASHIER", (string)w.Sent("Report").Element("Type"));
                Assert.Equal("Отчет по секциям успешно напечатан!", w.Click("ОТЧЕТ ПО СЕКЦИЯМ"));
                Assert.Equal("REPORT_SECTION", (string)w.Sent("Report").Element("Type"));
                Assert.Equal("Z-отчет (закрытие смены) успешно напечатан!", w.Click("Z-ОТЧЕТ (ЗАКРЫТЬ СМЕНУ)"));
                Assert.Equal("REPORT_Z", (string)w.Sent("Report").Element("Type"));
                // The first eight characters of the log text come before the message and are
                // skipped.
                Assert.StartsWith(" - Z-отчет (закрытие смены) напечатан", w.Log.Text.Substring(8));
                Assert.Contains("Смена: ЗАКРЫТА", w.Click("СТАТУС ККМ"));
            }
        }

        [Fact]
        public void ReportWarnsOnNoDataAndPrinterErrorAndFailsOnOthers()
        {
            using (Window w = new Window())
            {
                w.Connect();
                // Code 24 here (no open shift) is shown as printed, with a 'Нет данных' warning.
                Assert.StartsWith("X-отчет напечатан!\n\nВнимание: ККМ вернул предупреждение 'Нет данных'", w.Click("X-ОТЧЕТ"));
                w.Device.PaperOut = true;
                Assert.StartsWith("X-отчет возможно напечатан, но ККМ вернул ошибку:\n\nНевозможно выполнить команду из-за ошибки принтера.", w.Click("X-ОТЧЕТ"));
                w.Field<TextBox>("Пароль:").Text = "wrong";
                // The password check comes before the printer check, so code 2 is answered
                // although PaperOut is still set; it is shown as a failure with its code.
                Assert.Equal("Ошибка при печати X-отчет!\n\nКод: 2\nНеверный пароль пользователя.", w.Click("X-ОТЧЕТ"));
            }
        }
    }
}
