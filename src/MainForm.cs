/*
 * Drives a cash register by posting hand-built XML requests over HTTP to the address and port
 * typed in the connection panel, then pulling tag values out of the reply text. The sale tab
 * collects receipt rows in a grid, payments and, for returns, the original receipt's data, typed
 * or parsed from a QR string. The work tab sends status, shift, cash, report and peripheral
 * commands. Every request except the connect probe goes through SendRawXml, and error code 0 means
 * success. Connecting sets a flag that every command checks and starts a five-second status poll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace Aura3Utility
{
    /// <summary>
    /// Every input control is kept as a field because the request builders read values straight
    /// from the controls at the moment of sending, not from stored copies.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set true only after a Status request answers with error code 0, and false only by the
        /// Disconnect button; each command method and the timer tick check it first.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and may update the status label
        /// directly; started on a successful connect and stopped on disconnect.
        /// </summary>
        private Timer statusTimer;
        private ComboBox cmbRoundingRule;
        private CheckBox chkEnableRounding;
        private CheckBox chkPrintBarcode;
        private ComboBox cmbReturnPaymentType;
        /// <summary>
        /// Mirrors the single-payment combo's index through its change handler; PrintFiscalCheck
        /// prefers the combo's own SelectedIndex whenever the combo exists, so this field is only
        /// the fallback.
        /// </summary>
        private int selectedReturnPaymentType;
        private NumericUpDown numReturnCash;
        private NumericUpDown numReturnCard;
        private NumericUpDown numReturnMobile;
        private CheckBox chkMixedPayment;
        private GroupBox grpConnection;
        private TextBox txtIpAddress;
        private TextBox txtPort;
        private TextBox txtUser;
        private TextBox txtPassword;
        private Button btnConnect;
        private Button btnDisconnect;
        private Label lblStatus;
        private TabControl mainTabControl;
        private TextBox txtProductName;
        private TextBox txtBarcodeScan;
        private TextBox txtNtin;
        private TextBox txtSection;
        private TextBox txtClishe;
        private NumericUpDown numQuantity;
        private NumericUpDown numPrice;
        private NumericUpDown numCashPayment;
        private NumericUpDown numCardPayment;
        private NumericUpDown numMobilePayment;
        private NumericUpDown numDiscountPercent;
        private NumericUpDown numMarkupPercent;
        private CheckBox chkCut;
        private CheckBox chkDrawer;
        private ComboBox cmbOperation;
        /// <summary>
        /// Its text is the total with two decimals plus the currency word, written by
        /// UpdateTotalSum; the payment checks parse the number back out of this text, so it is the
        /// only place the total lives between events.
        /// </summary>
        private Label lblTotalSum;
        /// <summary>
        /// The column names set in CreateSaleTab are used as string keys by the cell edit handler,
        /// UpdateTotalSum and PrintFiscalCheck, so renaming a column breaks those lookups.
        /// </summary>
        private DataGridView dgvItems;
        /// <summary>
        /// Enabled only while the operation combo shows a return of sale or a return of purchase
        /// (index 1 or 3).
        /// </summary>
        private GroupBox grpReturn;
        private TextBox txtReturnFiscalSign;
        private TextBox txtReturnKgdKkmId;
        private TextBox txtReturnTotalSum;
        private DateTimePicker dtReturnDateTime;
        private CheckBox chkReturnOffline;
        /// <summary>
        /// Operation log on the work tab; most methods prepend a timestamped line so the newest
        /// entry is on top, while the status and OFD results replace the whole text.
        /// </summary>
        private TextBox txtInfo;
        private NumericUpDown numCashAmount;

        /// <summary>
        /// All controls are built first, and the window title, size and centring are applied
        /// afterwards, followed by an optional icon.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Text = "ККМ Аура3 - Тестовая утилита";
            this.Size = new Size(1300, 850);
            this.StartPosition = FormStartPosition.CenterScreen;

            SetFormIcon();
        }

        /// <summary>
        /// Loads an icon file from the executable's folder when one is there; a missing file is
        /// skipped and an unreadable one is ignored by the empty catch, leaving the default icon.
        /// </summary>
        private void SetFormIcon()
        {
            try
            {
                string iconPath = Application.StartupPath + "\\Aura3Utility_Icon.ico";
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
            }
            catch { }
        }

        // ============================================
        // ИНИЦИАЛИЗАЦИЯ
        // ============================================

        private void InitializeComponent()
        {
            // ========== ПАНЕЛЬ ПОДКЛЮЧЕНИЯ ==========
            grpConnection = new GroupBox();
            grpConnection.Text = "ПОДКЛЮЧЕНИЕ К ККМ";
            grpConnection.Font = new Font("Arial", 9, FontStyle.Bold);
            grpConnection.Dock = DockStyle.Top;
            grpConnection.Height = 95;
            grpConnection.Padding = new Padding(10);

            Label lblIP = new Label() { Text = "IP адрес:", Location = new Point(15, 28), Size = new Size(70, 25) };
            txtIpAddress = new TextBox() { Text = "192.168.7.1", Location = new Point(90, 25), Size = new Size(120, 25) };
            Label lblPort = new Label() { Text = "Порт:", Location = new Point(225, 28), Size = new Size(45, 25) };
            txtPort = new TextBox() { Text = "6001", Location = new Point(275, 25), Size = new Size(70, 25) };
            Label lblUser = new Label() { Text = "Пользователь:", Location = new Point(360, 28), Size = new Size(85, 25) };
            txtUser = new TextBox() { Text = "Admin", Location = new Point(450, 25), Size = new Size(100, 25) };
            Label lblPass = new Label() { Text = "Пароль:", Location = new Point(565, 28), Size = new Size(55, 25) };
            txtPassword = new TextBox() { Text = "root", Location = new Point(625, 25), Size = new Size(100, 25), UseSystemPasswordChar = true };
            btnConnect = new Button() { Text = "ПОДКЛЮЧИТЬСЯ", BackColor = Color.LightGreen, Location = new Point(740, 23), Size = new Size(120, 32) };
            btnConnect.Click += BtnConnect_Click;
            btnDisconnect = new Button() { Text = "ОТКЛЮЧИТЬ", BackColor = Color.LightCoral, Location = new Point(870, 23), Size = new Size(120, 32), Enabled = false };
            btnDisconnect.Click += BtnDisconnect_Click;
            lblStatus = new Label() { Text = "Статус: НЕ ПОДКЛЮЧЕН", ForeColor = Color.Red, Location = new Point(15, 60), Size = new Size(600, 25), Font = new Font("Arial", 9, FontStyle.Bold) };

            grpConnection.Controls.AddRange(new Control[] { lblIP, txtIpAddress, lblPort, txtPort, lblUser, txtUser, lblPass, txtPassword, btnConnect, btnDisconnect, lblStatus });

            // ========== ВКЛАДКИ ==========
            mainTabControl = new TabControl();
            mainTabControl.Dock = DockStyle.Fill;
            CreateSaleTab();
            CreateWorkTab();

            this.Controls.Add(mainTabControl);
            this.Controls.Add(grpConnection);

            statusTimer = new Timer();
            statusTimer.Interval = 5000;
            statusTimer.Tick += StatusTimer_Tick;
        }

        /// <summary>
        /// Lays out the sale tab in two columns split 65 to 35 percent: the left panel places
        /// controls by absolute coordinates with a running vertical offset, and the right panel
        /// holds the return fields in a two-column table. The event wiring of the sale workflow is
        /// attached here, so the grid, the total and the payment checks react to each edit as it
        /// happens.
        /// </summary>
        private void CreateSaleTab()
        {
            // Вкладка: ПРОДАЖА / ВОЗВРАТ
            TabPage tabSale = new TabPage("ПРОДАЖА / ВОЗВРАТ");

            // Основной контейнер
            TableLayoutPanel mainContainer = new TableLayoutPanel();
            mainContainer.Dock = DockStyle.Fill;
            mainContainer.ColumnCount = 2;
            mainContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            mainContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));

            // Левая панель: продажа
            Panel leftPanel = new Panel();
            leftPanel.Dock = DockStyle.Fill;
            leftPanel.Padding = new Padding(10);
            leftPanel.AutoScroll = true;

            // Vertical position of the next row in the left panel; each block adds its height plus
            // spacing, so inserting a row only needs its own increment and all later rows move
            // down.
            int y = 5;

            // Тип операции
            Label lblOp = new Label() { Text = "Тип чека:", Location = new Point(10, y), Size = new Size(80, 25) };
            // DropDownList keeps SelectedIndex within the four items, the range PrintFiscalCheck
            // uses to index its operation array, so the item order here must match that array.
            cmbOperation = new ComboBox() { Location = new Point(100, y), Size = new Size(150, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbOperation.Items.AddRange(new object[] { "Продажа", "Возврат продажи", "Покупка", "Возврат покупки" });
            cmbOperation.SelectedIndex = 0;
            // grpReturn is created further down in this method, so the handler checks it for null;
            // only the two return types enable the return fields, and the index is set to 0 before
            // this handler is attached, so it does not run at startup.
            cmbOperation.SelectedIndexChanged += (s, e) => {
                if (grpReturn != null)
                    grpReturn.Enabled = (cmbOperation.SelectedIndex == 1 || cmbOperation.SelectedIndex == 3);
            };
            y += 35;

            // ШТРИХКОД ТОВАРА
            Label lblBarcodeScan = new Label() { Text = "Штрихкод товара:", Location = new Point(10, y), Size = new Size(105, 25), ForeColor = Color.Blue };
            txtBarcodeScan = new TextBox() { Location = new Point(120, y), Size = new Size(180, 25) };
            Button btnAddScan = new Button() { Text = "ДОБАВИТЬ", Location = new Point(310, y), Size = new Size(90, 28), BackColor = Color.LightBlue };
            // Scanner path: takes the typed barcode together with the current name, quantity,
            // price and percents, adds a row and keeps focus in the scan field.
            btnAddScan.Click += (s, e) => AddItemFromScanner();
            // Only when this is checked does PrintFiscalCheck add a barcode block, and only for
            // rows whose barcode column is filled, which are the scanned ones.
            chkPrintBarcode = new CheckBox() { Text = "Печатать штрихкод", Location = new Point(410, y), Size = new Size(130, 25), Checked = false };

            // Enter in the barcode field adds the item, so a scanner that ends its input with
            // Enter adds directly.
            txtBarcodeScan.KeyPress += (s, e) => {
                // Marking the key handled keeps the Enter character out of the single-line text
                // box.
                if (e.KeyChar == (char)Keys.Enter) { AddItemFromScanner(); e.Handled = true; }
            };

            y += 40;

            // Наименование
            Label lblProductName = new Label() { Text = "Наименование:", Location = new Point(10, y), Size = new Size(95, 25) };
            txtProductName = new TextBox() { Text = "Тестовый товар", Location = new Point(110, y), Size = new Size(200, 25) };

            Label lblNtin = new Label() { Text = "NTIN код:", Location = new Point(325, y), Size = new Size(65, 25) };
            // Copied into the grid by AddItemFromForm only; a non-empty value becomes an NtinItem
            // element in the request, while scanned rows get an empty NTIN.
            txtNtin = new TextBox() { Text = "", Location = new Point(395, y), Size = new Size(140, 25) };
            Label lblNtinHint = new Label() { Text = "(EAN8, EAN13, UPC-A, UPC-E)", Location = new Point(545, y), Size = new Size(180, 25), ForeColor = Color.Gray, Font = new Font("Arial", 7) };
            y += 35;

            // Количество, цена, секция
            Label lblQty = new Label() { Text = "Кол-во:", Location = new Point(10, y), Size = new Size(50, 25) };
            // Three decimal places match the request, which sends quantity multiplied by 1000, so
            // the minimum 0.001 is sent as 1.
            numQuantity = new NumericUpDown() { Location = new Point(65, y), Size = new Size(80, 25), Minimum = 0.001m, Maximum = 99999, DecimalPlaces = 3, Value = 1 };
            // UpdateTotalSum only adds up grid rows, so editing quantity or price here does not
            // change the total until a row is added.
            numQuantity.ValueChanged += (s, e) => UpdateTotalSum();

            Label lblPrice = new Label() { Text = "Цена:", Location = new Point(160, y), Size = new Size(45, 25) };
            numPrice = new NumericUpDown() { Location = new Point(210, y), Size = new Size(100, 25), Minimum = 0, Maximum = 99999999, DecimalPlaces = 2, Value = 1000 };
            numPrice.ValueChanged += (s, e) => UpdateTotalSum();

            Label lblSection = new Label() { Text = "Секция:", Location = new Point(325, y), Size = new Size(50, 25) };
            // One section for the whole receipt: PrintFiscalCheck writes this text into every item
            // at send time, not the value present when a row was added.
            txtSection = new TextBox() { Text = "1", Location = new Point(380, y), Size = new Size(50, 25) };
            y += 40;

            // Округление
            GroupBox grpRounding = new GroupBox() { Text = "ОКРУГЛЕНИЕ СУММЫ ТОВАРА", Location = new Point(10, y), Size = new Size(400, 55), Font = new Font("Arial", 8, FontStyle.Bold) };
            // Read by RoundAmount whenever a row sum is computed; toggling it does not recompute
            // rows already in the grid.
            chkEnableRounding = new CheckBox() { Text = "Округлять сумму", Location = new Point(10, 22), Size = new Size(120, 25), Checked = true };
            Label lblRule = new Label() { Text = "Правило:", Location = new Point(140, 24), Size = new Size(50, 20) };
            cmbRoundingRule = new ComboBox() { Location = new Point(195, 22), Size = new Size(150, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            // The item order is the case order in RoundAmount: index 0 rounds to two decimals and
            // index 1 to whole units.
            cmbRoundingRule.Items.AddRange(new object[] { "Математическое (0.5↑)", "До целых (0.00)" });
            cmbRoundingRule.SelectedIndex = 0;
            grpRounding.Controls.AddRange(new Control[] { chkEnableRounding, lblRule, cmbRoundingRule });
            y += 60;

            // Скидка/Наценка
            Label lblDiscount = new Label() { Text = "Скидка %:", Location = new Point(10, y), Size = new Size(65, 25) };
            // Discount and markup both range 0 to 100 percent; when both are set, the row sum
            // applies only the discount.
            numDiscountPercent = new NumericUpDown() { Location = new Point(80, y), Size = new Size(70, 25), Minimum = 0, Maximum = 100, DecimalPlaces = 2, Value = 0 };

            Label lblMarkup = new Label() { Text = "Наценка %:", Location = new Point(160, y), Size = new Size(70, 25) };
            numMarkupPercent = new NumericUpDown() { Location = new Point(235, y), Size = new Size(70, 25), Minimum = 0, Maximum = 100, DecimalPlaces = 2, Value = 0 };

            Button btnAdd = new Button() { Text = "ДОБАВИТЬ", Location = new Point(325, y), Size = new Size(100, 28), BackColor = Color.LightBlue };
            btnAdd.Click += (s, e) => AddItemFromForm();

            Button btnRemove = new Button() { Text = "УДАЛИТЬ", Location = new Point(435, y), Size = new Size(100, 28), BackColor = Color.LightCoral };
            btnRemove.Click += (s, e) => {
                // Removes only the first selected row; with nothing selected it just refreshes the
                // total.
                if (dgvItems.SelectedRows.Count > 0) dgvItems.Rows.RemoveAt(dgvItems.SelectedRows[0].Index);
                UpdateTotalSum();
            };

            Button btnClear = new Button() { Text = "ОЧИСТИТЬ ВСЕ", Location = new Point(545, y), Size = new Size(110, 28), BackColor = Color.LightCoral };
            // ClearAllItems asks for confirmation before emptying the grid.
            btnClear.Click += (s, e) => ClearAllItems();
            y += 45;

            // Таблица товаров
            Label lblItems = new Label() { Text = "СПИСОК ТОВАРОВ:", Location = new Point(10, y), Size = new Size(150, 25), Font = new Font("Arial", 9, FontStyle.Bold) };
            y += 25;

            dgvItems = new DataGridView();
            dgvItems.Location = new Point(10, y);
            dgvItems.Size = new Size(800, 140);
            // With user row adding off there is no placeholder new row, so the IsNewRow checks in
            // the loops never skip a real row.
            dgvItems.AllowUserToAddRows = false;
            // Rows deleted with the Delete key raise RowsRemoved, which refreshes the total like
            // the buttons do.
            dgvItems.AllowUserToDeleteRows = true;
            dgvItems.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgvItems.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Column order is the order of the values passed to Rows.Add by both add methods:
            // barcode, name, NTIN, quantity, price, discount, markup, sum.
            dgvItems.Columns.Add("Barcode", "Штрихкод");
            dgvItems.Columns.Add("Name", "Наименование");
            dgvItems.Columns.Add("Ntin", "NTIN");
            dgvItems.Columns.Add("Qty", "Кол-во");
            dgvItems.Columns.Add("Price", "Цена");
            dgvItems.Columns.Add("Discount", "Скидка %");
            dgvItems.Columns.Add("Markup", "Наценка %");
            dgvItems.Columns.Add("Sum", "Сумма");
            // Sum is computed and never typed; the edit handler below rewrites it whenever one of
            // its inputs changes.
            dgvItems.Columns["Sum"].ReadOnly = true;

            // Adding or removing rows by any route recomputes the label total from the Sum cells.
            dgvItems.RowsAdded += (s, ev) => UpdateTotalSum();
            dgvItems.RowsRemoved += (s, ev) => UpdateTotalSum();
            // An edited quantity, price, discount or markup recomputes the row's Sum as an added
            // item is computed.
            dgvItems.CellValueChanged += (s, ev) => {
                // Header cells report RowIndex -1, which maps to an empty column name, so only the
                // total is refreshed for them.
                string column = ev.RowIndex >= 0 ? dgvItems.Columns[ev.ColumnIndex].Name : "";
                if (column == "Qty" || column == "Price" || column == "Discount" || column == "Markup")
                {
                    DataGridViewRow row = dgvItems.Rows[ev.RowIndex];
                    decimal qty, price, discount, markup;
                    // A cell that cannot be parsed yields 0, so clearing the quantity cell makes
                    // the row sum 0 rather than raising an error.
                    decimal.TryParse(Convert.ToString(row.Cells["Qty"].Value), out qty);
                    decimal.TryParse(Convert.ToString(row.Cells["Price"].Value), out price);
                    decimal.TryParse(Convert.ToString(row.Cells["Discount"].Value), out discount);
                    decimal.TryParse(Convert.ToString(row.Cells["Markup"].Value), out markup);
                    // For example quantity 2, price 1500 and discount 10 give 3000 * 0.9 = 2700,
                    // then rounding; the discount wins over markup exactly as in AddItemFromForm.
                    decimal finalSum = qty * price;
                    if (discount > 0)
                        finalSum = finalSum * (1 - discount / 100);
                    else if (markup > 0)
                        finalSum = finalSum * (1 + markup / 100);
                    // Writing Sum raises CellValueChanged again, but Sum is not one of the checked
                    // columns, so the second call only refreshes the total and the handler does
                    // not loop.
                    row.Cells["Sum"].Value = RoundAmount(finalSum);
                }
                UpdateTotalSum();
            };

            // Контекстное меню
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            ToolStripMenuItem deleteItem = new ToolStripMenuItem("Удалить");
            // Same removal as the Remove button, reachable by right-clicking the grid.
            deleteItem.Click += (s, e) => {
                if (dgvItems.SelectedRows.Count > 0)
                    dgvItems.Rows.RemoveAt(dgvItems.SelectedRows[0].Index);
                UpdateTotalSum();
            };
            contextMenu.Items.Add(deleteItem);
            dgvItems.ContextMenuStrip = contextMenu;

            // Leaves room below the 140-pixel grid before the header-lines field.
            y += 165;

            // Клише
            Label lblClishe = new Label() { Text = "Строки клише:", Location = new Point(10, y), Size = new Size(90, 25) };
            // Each non-empty line becomes one header string of the receipt; the default text uses
            // a bare line feed, which is what PrintFiscalCheck splits on.
            txtClishe = new TextBox() { Text = "Магазин №1\nул. Примерная, д.1", Location = new Point(105, y), Size = new Size(300, 50), Multiline = true };
            y += 60;

            // Итоговая сумма
            Label lblTotal = new Label() { Text = "ИТОГО:", Location = new Point(10, y), Size = new Size(60, 30), Font = new Font("Arial", 10, FontStyle.Bold) };
            // Starts in the same number-plus-currency format UpdateTotalSum writes, so the payment
            // checks can parse it before any row exists.
            lblTotalSum = new Label() { Text = "0.00 тенге", Location = new Point(75, y), Size = new Size(150, 30), Font = new Font("Arial", 12, FontStyle.Bold), ForeColor = Color.DarkBlue };
            y += 40;

            // Оплата (наличные, картой, мобильные)
            Label lblCash = new Label() { Text = "Наличные:", Location = new Point(10, y), Size = new Size(70, 25) };
            // Each payment change calls CheckPaymentSum, which may lower the focused field so that
            // the three payments do not exceed the total.
            numCashPayment = new NumericUpDown() { Location = new Point(85, y), Size = new Size(120, 25), Minimum = 0, Maximum = 99999999, DecimalPlaces = 2, Value = 0 };
            numCashPayment.ValueChanged += (s, e) => CheckPaymentSum();

            Label lblCard = new Label() { Text = "Картой:", Location = new Point(220, y), Size = new Size(60, 25) };
            numCardPayment = new NumericUpDown() { Location = new Point(285, y), Size = new Size(120, 25), Minimum = 0, Maximum = 99999999, DecimalPlaces = 2, Value = 0 };
            numCardPayment.ValueChanged += (s, e) => CheckPaymentSum();

            Label lblMobile = new Label() { Text = "Мобильные:", Location = new Point(430, y), Size = new Size(70, 25) };
            numMobilePayment = new NumericUpDown() { Location = new Point(505, y), Size = new Size(120, 25), Minimum = 0, Maximum = 99999999, DecimalPlaces = 2, Value = 0 };
            numMobilePayment.ValueChanged += (s, e) => CheckPaymentSum();

            y += 35;

            // Доп. параметры (управляющие маркеры)
            chkCut = new CheckBox() { Text = "Отрезать бумагу", Location = new Point(10, y), Size = new Size(120, 25), Checked = true };
            chkDrawer = new CheckBox() { Text = "Открыть ящик", Location = new Point(140, y), Size = new Size(120, 25), Checked = true };
            y += 45;

            // Кнопки печати
            Button btnPrint = new Button() { Text = "ПРОБИТЬ ЧЕК", Location = new Point(10, y), Size = new Size(200, 45), BackColor = Color.LightGreen, Font = new Font("Arial", 11, FontStyle.Bold) };
            // Sends the receipt built from the grid, payments and, for returns, the fields in the
            // right panel.
            btnPrint.Click += (s, e) => PrintFiscalCheck();

            Button btnCopy = new Button() { Text = "КОПИЯ ПОСЛЕДНЕГО ЧЕКА", Location = new Point(230, y), Size = new Size(180, 45), BackColor = Color.LightYellow, Font = new Font("Arial", 11, FontStyle.Bold) };
            // Same reprint command as the button on the work tab.
            btnCopy.Click += (s, e) => RepeatLastDocument();

            leftPanel.Controls.AddRange(new Control[] {
                lblOp, cmbOperation,
                lblBarcodeScan, txtBarcodeScan, btnAddScan, chkPrintBarcode,
                lblProductName, txtProductName, lblNtin, txtNtin, lblNtinHint,
                lblQty, numQuantity, lblPrice, numPrice, lblSection, txtSection,
                grpRounding, lblDiscount, numDiscountPercent, lblMarkup, numMarkupPercent, btnAdd, btnRemove, btnClear,
                lblItems, dgvItems, lblClishe, txtClishe,
                lblTotal, lblTotalSum,
                lblCash, numCashPayment, lblCard, numCardPayment, lblMobile, numMobilePayment,
                chkCut, chkDrawer,
                btnPrint, btnCopy
            });

            // Правая панель: возврат
            Panel rightPanel = new Panel();
            rightPanel.Dock = DockStyle.Fill;
            rightPanel.Padding = new Padding(10);
            rightPanel.AutoScroll = true;

            // GroupBox для возврата
            grpReturn = new GroupBox()
            {
                Text = "ДАННЫЕ ДЛЯ ВОЗВРАТА",
                Dock = DockStyle.Fill,
                Enabled = false,
                Font = new Font("Arial", 10, FontStyle.Bold),
                ForeColor = Color.DarkRed
            };

            // Таблица для компоновки полей возврата
            TableLayoutPanel returnTable = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 15,
                ColumnCount = 2,
                Padding = new Padding(10),
                AutoSize = true
            };

            // The table declares fifteen rows and rowIndex fills them in order, from the QR field
            // in row 0 to the note in row 14, so adding a field needs RowCount raised.
            returnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            returnTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));

            // One font shared by the plain labels; required-field labels create their own bold
            // font.
            Font returnFont = new Font("Arial", 9);
            int rowIndex = 0;

            // Поле для ввода QR кода
            returnTable.Controls.Add(new Label() { Text = "QR код с чека:", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 }, 0, rowIndex);
            // A local rather than a field, because only the two handlers below read it.
            TextBox txtQRCode = new TextBox()
            {
                Height = 30,
                Width = 250
            };
            returnTable.Controls.Add(txtQRCode, 1, rowIndex);
            rowIndex++;

            // Кнопка "Загрузить данные с QR" (после поля ввода)
            Button btnLoadFromQR = new Button()
            {
                Text = "ЗАГРУЗИТЬ ДАННЫЕ С QR",
                Height = 35,
                BackColor = Color.LightGreen,
                Width = 250
            };
            returnTable.Controls.Add(btnLoadFromQR, 1, rowIndex);
            // After parsing, switches to a sale return unless a return type is already chosen,
            // which enables grpReturn through the operation handler. ParseQRCode reports its own
            // errors, so clearing the box and switching happen even when parsing fails.
            btnLoadFromQR.Click += (s, e) => {
                string qrData = txtQRCode.Text.Trim();
                if (!string.IsNullOrEmpty(qrData))
                {
                    ParseQRCode(qrData);
                    txtQRCode.Clear();

                    if (cmbOperation.SelectedIndex != 1 && cmbOperation.SelectedIndex != 3)
                    {
                        cmbOperation.SelectedIndex = 1;
                    }
                }
            };

            // Обработка Enter в поле QR кода
            txtQRCode.KeyPress += (s, e) => {
                // Enter does the same as the load button, so a scanner that ends its input with
                // Enter loads the data immediately.
                if (e.KeyChar == (char)Keys.Enter)
                {
                    string qrData = txtQRCode.Text.Trim();
                    if (!string.IsNullOrEmpty(qrData))
                    {
                        ParseQRCode(qrData);
                        txtQRCode.Clear();

                        if (cmbOperation.SelectedIndex != 1 && cmbOperation.SelectedIndex != 3)
                        {
                            cmbOperation.SelectedIndex = 1;
                        }
                    }
                    // Handled keeps the Enter character out of the text box whether or not
                    // anything was parsed.
                    e.Handled = true;
                }
            };

            // Moves past the load button's row; the QR field and the button occupy rows 0 and 1.
            rowIndex++;

            // Фискальный признак (обязательное поле)
            returnTable.Controls.Add(new Label() { Text = "Фискальный признак:*", TextAlign = ContentAlignment.MiddleRight, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.Red, Height = 30 }, 0, rowIndex);
            // Required for a return: PrintFiscalCheck reports it missing when blank or whitespace;
            // it is written into the parent block escaped.
            txtReturnFiscalSign = new TextBox()
            {
                BackColor = Color.MistyRose,
                Height = 30,
                Width = 250
            };
            returnTable.Controls.Add(txtReturnFiscalSign, 1, rowIndex);
            rowIndex++;

            // РНМ ККМ (обязательное поле)
            returnTable.Controls.Add(new Label() { Text = "РНМ ККМ (КГД):*", TextAlign = ContentAlignment.MiddleRight, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.Red, Height = 30 }, 0, rowIndex);
            // Required for a return; the slash-based QR path clears it, because that path reads no
            // register number.
            txtReturnKgdKkmId = new TextBox()
            {
                BackColor = Color.MistyRose,
                Height = 30,
                Width = 250
            };
            returnTable.Controls.Add(txtReturnKgdKkmId, 1, rowIndex);
            rowIndex++;

            // Дата и время чека (обязательное поле)
            returnTable.Controls.Add(new Label() { Text = "Дата и время чека:*", TextAlign = ContentAlignment.MiddleRight, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.Red, Height = 30 }, 0, rowIndex);
            // The custom format includes seconds, the same pattern used when the date is written
            // into the request's parent block.
            dtReturnDateTime = new DateTimePicker()
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd.MM.yyyy HH:mm:ss",
                Height = 30,
                Width = 200
            };
            // Starts at the current time, which passes validation; a return is refused when this
            // value lies in the future or before the year 2000.
            dtReturnDateTime.Value = DateTime.Now;
            returnTable.Controls.Add(dtReturnDateTime, 1, rowIndex);
            rowIndex++;

            // Сумма чека основания (обязательное поле)
            returnTable.Controls.Add(new Label() { Text = "Сумма чека основания:*", TextAlign = ContentAlignment.MiddleRight, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.Red, Height = 30 }, 0, rowIndex);
            // The exact text "0.00" counts as not filled in, both in the return validation and in
            // the QR fallback that searches for a sum.
            txtReturnTotalSum = new TextBox()
            {
                Text = "0.00",
                BackColor = Color.MistyRose,
                Height = 30,
                Width = 120
            };
            returnTable.Controls.Add(txtReturnTotalSum, 1, rowIndex);
            rowIndex++;

            // Режим (обязательное поле)
            returnTable.Controls.Add(new Label() { Text = "Режим:*", TextAlign = ContentAlignment.MiddleRight, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.Red, Height = 30 }, 0, rowIndex);
            // Sent as IsOffline 1 or 0 in the parent block; the URL QR format turns it off and the
            // slash-based format turns it on.
            chkReturnOffline = new CheckBox()
            {
                Text = "Автономный режим",
                Height = 25,
                Width = 180
            };
            returnTable.Controls.Add(chkReturnOffline, 1, rowIndex);
            rowIndex++;

            // Смешанная оплата
            returnTable.Controls.Add(new Label() { Text = "Смешанная оплата:", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 }, 0, rowIndex);
            chkMixedPayment = new CheckBox()
            {
                Text = "Использовать смешанную оплату",
                Height = 30,
                Width = 200
            };
            // Switches between one payment type and three amounts: the combo is enabled only
            // without mixing and the amount fields only with it; the null checks cover controls
            // created later in this method.
            chkMixedPayment.CheckedChanged += (s, ev) => {
                bool isMixed = chkMixedPayment.Checked;
                if (cmbReturnPaymentType != null) cmbReturnPaymentType.Enabled = !isMixed;
                if (numReturnCash != null) numReturnCash.Enabled = isMixed;
                if (numReturnCard != null) numReturnCard.Enabled = isMixed;
                if (numReturnMobile != null) numReturnMobile.Enabled = isMixed;
            };
            returnTable.Controls.Add(chkMixedPayment, 1, rowIndex);
            rowIndex++;

            // Тип оплаты (опционально)
            returnTable.Controls.Add(new Label() { Text = "Тип оплаты (один):", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 }, 0, rowIndex);
            cmbReturnPaymentType = new ComboBox()
            {
                Height = 30,
                Width = 180,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbReturnPaymentType.Items.AddRange(new object[] { "НАЛИЧНЫМИ", "КАРТОЙ", "МОБИЛЬНЫЕ" });
            // The index is set before the handler is attached, so selectedReturnPaymentType keeps
            // its default 0, which already matches.
            cmbReturnPaymentType.SelectedIndex = 0;
            cmbReturnPaymentType.SelectedIndexChanged += (s, ev) => {
                selectedReturnPaymentType = cmbReturnPaymentType.SelectedIndex;
            };
            returnTable.Controls.Add(cmbReturnPaymentType, 1, rowIndex);
            rowIndex++;

            // Смешанные суммы (для смешанной оплаты)
            Label lblMixedTitle = new Label() { Text = "СУММЫ ДЛЯ СМЕШАННОЙ ОПЛАТЫ:", TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Arial", 9, FontStyle.Bold), ForeColor = Color.DarkBlue, Height = 30, Width = 250 };
            returnTable.Controls.Add(lblMixedTitle, 1, rowIndex);
            returnTable.SetColumnSpan(lblMixedTitle, 2);
            rowIndex++;

            // Наличные
            Label lblReturnCash = new Label() { Text = "Наличными:", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 };
            returnTable.Controls.Add(lblReturnCash, 0, rowIndex);
            // Disabled until mixed payment is ticked; each of the three amount fields calls
            // CheckMixedPaymentSum on change.
            numReturnCash = new NumericUpDown()
            {
                Minimum = 0,
                Maximum = 99999999,
                DecimalPlaces = 2,
                Value = 0,
                Width = 180,
                Height = 30,
                Enabled = false
            };
            // The cap uses the grid total from the label, not the original receipt's sum entered
            // above.
            numReturnCash.ValueChanged += (s, ev) => CheckMixedPaymentSum();
            returnTable.Controls.Add(numReturnCash, 1, rowIndex);
            rowIndex++;

            // Картой
            Label lblReturnCard = new Label() { Text = "Картой:", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 };
            returnTable.Controls.Add(lblReturnCard, 0, rowIndex);
            numReturnCard = new NumericUpDown()
            {
                Minimum = 0,
                Maximum = 99999999,
                DecimalPlaces = 2,
                Value = 0,
                Width = 180,
                Height = 30,
                Enabled = false
            };
            numReturnCard.ValueChanged += (s, ev) => CheckMixedPaymentSum();
            returnTable.Controls.Add(numReturnCard, 1, rowIndex);
            rowIndex++;

            // Мобильные
            Label lblReturnMobile = new Label() { Text = "Мобильные:", TextAlign = ContentAlignment.MiddleRight, Font = returnFont, Height = 30 };
            returnTable.Controls.Add(lblReturnMobile, 0, rowIndex);
            numReturnMobile = new NumericUpDown()
            {
                Minimum = 0,
                Maximum = 99999999,
                DecimalPlaces = 2,
                Value = 0,
                Width = 180,
                Height = 30,
                Enabled = false
            };
            numReturnMobile.ValueChanged += (s, ev) => CheckMixedPaymentSum();
            returnTable.Controls.Add(numReturnMobile, 1, rowIndex);
            rowIndex++;

            // Кнопка очистки возврата
            Button btnClearReturn = new Button()
            {
                Text = "ОЧИСТИТЬ ВСЕ ДАННЫЕ",
                Height = 40,
                BackColor = Color.LightCoral,
                Width = 220
            };
            returnTable.Controls.Add(btnClearReturn, 1, rowIndex);
            returnTable.SetColumnSpan(btnClearReturn, 2);
            btnClearReturn.Click += (s, e) => {
                // ClearReturnData asks for confirmation and then resets every field in this group.
                ClearReturnData();
            };
            rowIndex++;

            // Пояснение
            Label lblReturnNote = new Label()
            {
                Text = "* - обязательные поля для возврата",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Arial", 8, FontStyle.Italic),
                ForeColor = Color.Red,
                Height = 20,
                Width = 200
            };
            returnTable.Controls.Add(lblReturnNote, 1, rowIndex);
            returnTable.SetColumnSpan(lblReturnNote, 2);
            rowIndex++;

            grpReturn.Controls.Add(returnTable);
            rightPanel.Controls.Add(grpReturn);

            // Добавляем в основной контейнер
            mainContainer.Controls.Add(leftPanel, 0, 0);
            mainContainer.Controls.Add(rightPanel, 1, 0);

            tabSale.Controls.Add(mainContainer);
            // Added before the work tab, so it is the first tab shown.
            mainTabControl.TabPages.Add(tabSale);
        }

        /// <summary>
        /// Builds the device tab: four groups of command buttons stacked in a one-column table,
        /// with the read-only log below. Each button calls one method that checks the connection
        /// flag, sends one XML request and reports the result in a message box or the log.
        /// </summary>
        private void CreateWorkTab()
        {
            // Вкладка: РАБОТА С ККМ
            TabPage tabWork = new TabPage("РАБОТА С ККМ");

            Panel workPanel = new Panel();
            workPanel.Dock = DockStyle.Fill;
            workPanel.AutoScroll = true;

            // Используем TableLayoutPanel для равномерного распределения
            TableLayoutPanel btnTable = new TableLayoutPanel();
            btnTable.Dock = DockStyle.Top;
            btnTable.Height = 650;
            btnTable.Padding = new Padding(10);
            // The four absolute row heights add up to 520 pixels inside the 650-pixel table, one
            // row per group.
            btnTable.RowCount = 4;
            btnTable.ColumnCount = 1;
            btnTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); // Основные операции
            btnTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 120)); // Периферия
            btnTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 120)); // Операции с наличными
            btnTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 180)); // Отчеты

            // GroupBox 1: Основные операции
            GroupBox mainOpsGroup = new GroupBox();
            mainOpsGroup.Text = "ОСНОВНЫЕ ОПЕРАЦИИ";
            mainOpsGroup.Height = 90;
            mainOpsGroup.Dock = DockStyle.Fill;
            mainOpsGroup.Font = new Font("Arial", 9, FontStyle.Bold);

            Button btnStatus = new Button();
            btnStatus.Text = "СТАТУС ККМ";
            btnStatus.Location = new Point(15, 25);
            btnStatus.Size = new Size(140, 45);
            btnStatus.BackColor = Color.LightBlue;
            // Shows and logs the register's mode, registration, shift, paper, cover and drawer
            // state.
            btnStatus.Click += (s, e) => GetKKMStatus();

            Button btnOpenShift = new Button();
            btnOpenShift.Text = "ОТКРЫТЬ СМЕНУ";
            btnOpenShift.Location = new Point(170, 25);
            btnOpenShift.Size = new Size(140, 45);
            btnOpenShift.BackColor = Color.LightGreen;
            btnOpenShift.Click += (s, e) => OpenShift();

            Button btnCopyLast = new Button();
            btnCopyLast.Text = "КОПИЯ ПОСЛЕДНЕГО ЧЕКА";
            btnCopyLast.Location = new Point(325, 25);
            btnCopyLast.Size = new Size(180, 45);
            btnCopyLast.BackColor = Color.LightYellow;
            // Same reprint command as on the sale tab.
            btnCopyLast.Click += (s, e) => RepeatLastDocument();

            Button btnTestOFD = new Button();
            btnTestOFD.Text = "ТЕСТ ОФД";
            btnTestOFD.Location = new Point(520, 25);
            btnTestOFD.Size = new Size(140, 45);
            btnTestOFD.BackColor = Color.LightCyan;
            btnTestOFD.Click += (s, e) => TestOFD();

            mainOpsGroup.Controls.AddRange(new Control[] { btnStatus, btnOpenShift, btnCopyLast, btnTestOFD });

            // GroupBox 2: Периферия
            GroupBox peripheryGroup = new GroupBox();
            peripheryGroup.Text = "ТЕСТИРОВАНИЕ ПЕРИФЕРИИ";
            peripheryGroup.Height = 110;
            peripheryGroup.Dock = DockStyle.Fill;
            peripheryGroup.Font = new Font("Arial", 9, FontStyle.Bold);

            Button btnCut = new Button();
            btnCut.Text = "ОТРЕЗКА БУМАГИ";
            btnCut.Location = new Point(15, 25);
            btnCut.Size = new Size(140, 45);
            btnCut.BackColor = Color.LightYellow;
            // Each peripheral button asks for exactly one action: cut, drawer, or a beep with
            // duration 2000; TestPeriphery picks its error text from the first true flag.
            btnCut.Click += (s, e) => TestPeriphery(true, false, 0);

            Button btnDrawer = new Button();
            btnDrawer.Text = "ОТКРЫТЬ ЯЩИК";
            btnDrawer.Location = new Point(170, 25);
            btnDrawer.Size = new Size(140, 45);
            btnDrawer.BackColor = Color.LightYellow;
            btnDrawer.Click += (s, e) => TestPeriphery(false, true, 0);

            Button btnBeep = new Button();
            btnBeep.Text = "ЗВУКОВОЙ СИГНАЛ";
            btnBeep.Location = new Point(325, 25);
            btnBeep.Size = new Size(140, 45);
            btnBeep.BackColor = Color.LightYellow;
            btnBeep.Click += (s, e) => TestPeriphery(false, false, 2000);

            peripheryGroup.Controls.AddRange(new Control[] { btnCut, btnDrawer, btnBeep });

            // GroupBox 3: Операции с наличными
            GroupBox cashGroup = new GroupBox();
            cashGroup.Text = "ОПЕРАЦИИ С НАЛИЧНЫМИ";
            cashGroup.Height = 110;
            cashGroup.Dock = DockStyle.Fill;
            cashGroup.Font = new Font("Arial", 9, FontStyle.Bold);

            Button btnDeposit = new Button();
            btnDeposit.Text = "ВНЕСЕНИЕ";
            btnDeposit.Location = new Point(15, 25);
            btnDeposit.Size = new Size(140, 45);
            btnDeposit.BackColor = Color.LightBlue;
            // Deposit and withdrawal share CashOperation and both send the amount field below.
            btnDeposit.Click += (s, e) => CashOperation(true);

            Button btnWithdraw = new Button();
            btnWithdraw.Text = "ИЗЪЯТИЕ";
            btnWithdraw.Location = new Point(170, 25);
            btnWithdraw.Size = new Size(140, 45);
            btnWithdraw.BackColor = Color.LightBlue;
            btnWithdraw.Click += (s, e) => CashOperation(false);

            Label lblCashAmount = new Label();
            lblCashAmount.Text = "Сумма:";
            lblCashAmount.Location = new Point(330, 35);
            lblCashAmount.Size = new Size(50, 25);

            numCashAmount = new NumericUpDown();
            numCashAmount.Location = new Point(385, 32);
            numCashAmount.Size = new Size(130, 25);
            numCashAmount.Minimum = 0;
            // Up to 10,000,000 with two decimals shown, but only the whole part is sent by
            // CashOperation.
            numCashAmount.Maximum = 10000000;
            numCashAmount.DecimalPlaces = 2;
            numCashAmount.Value = 10000;

            cashGroup.Controls.AddRange(new Control[] { btnDeposit, btnWithdraw, lblCashAmount, numCashAmount });

            // GroupBox 4: Отчеты
            GroupBox reportGroup = new GroupBox();
            reportGroup.Text = "ФИСКАЛЬНЫЕ ОТЧЕТЫ";
            reportGroup.Height = 170;
            reportGroup.Dock = DockStyle.Fill;
            reportGroup.Font = new Font("Arial", 9, FontStyle.Bold);

            Button btnXReport = new Button();
            btnXReport.Text = "X-ОТЧЕТ";
            btnXReport.Location = new Point(15, 25);
            btnXReport.Size = new Size(130, 40);
            btnXReport.BackColor = Color.LightCoral;
            // The report type string goes into the request unchanged and also selects the display
            // name; any other string makes PrintReport return without sending.
            btnXReport.Click += (s, e) => PrintReport("REPORT_X");

            Button btnZReport = new Button();
            btnZReport.Text = "Z-ОТЧЕТ (ЗАКРЫТЬ СМЕНУ)";
            btnZReport.Location = new Point(155, 25);
            btnZReport.Size = new Size(180, 40);
            btnZReport.BackColor = Color.Orange;
            btnZReport.Click += (s, e) => PrintReport("REPORT_Z");

            Button btnCashierReport = new Button();
            btnCashierReport.Text = "ОТЧЕТ ПО КАССИРАМ";
            btnCashierReport.Location = new Point(345, 25);
            btnCashierReport.Size = new Size(160, 40);
            btnCashierReport.BackColor = Color.LightCoral;
            btnCashierReport.Click += (s, e) => PrintReport("REPORT_CASHIER");

            Button btnSectionReport = new Button();
            btnSectionReport.Text = "ОТЧЕТ ПО СЕКЦИЯМ";
            btnSectionReport.Location = new Point(515, 25);
            btnSectionReport.Size = new Size(160, 40);
            btnSectionReport.BackColor = Color.LightCoral;
            btnSectionReport.Click += (s, e) => PrintReport("REPORT_SECTION");

            reportGroup.Controls.AddRange(new Control[] { btnXReport, btnZReport, btnCashierReport, btnSectionReport });

            // Добавляем группы в таблицу
            btnTable.Controls.Add(mainOpsGroup, 0, 0);
            btnTable.Controls.Add(peripheryGroup, 0, 1);
            btnTable.Controls.Add(cashGroup, 0, 2);
            btnTable.Controls.Add(reportGroup, 0, 3);

            // Панель для информации
            txtInfo = new TextBox();
            txtInfo.Dock = DockStyle.Fill;
            txtInfo.Multiline = true;
            // Read-only so the operator cannot edit the log; methods write to it by reassigning
            // Text.
            txtInfo.ReadOnly = true;
            txtInfo.ScrollBars = ScrollBars.Both;
            txtInfo.Font = new Font("Courier New", 9);

            workPanel.Controls.Add(btnTable);
            workPanel.Controls.Add(txtInfo);

            tabWork.Controls.Add(workPanel);
            mainTabControl.TabPages.Add(tabWork);
        }

        // ============================================
        // МЕТОДЫ РАБОТЫ
        // ============================================

        private decimal RoundAmount(decimal amount)
        {
            // With rounding off the amount is returned exactly as computed, e.g. 3 * 33.335 stays
            // 100.005.
            if (!chkEnableRounding.Checked) return amount;
            switch (cmbRoundingRule.SelectedIndex)
            {
                // Two decimals with midpoints away from zero: 100.005 becomes 100.01, where the
                // default to-even rounding would give 100.00.
                case 0: return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
                // Whole units, midpoints away from zero: 1234.50 becomes 1235 and 1234.49 becomes
                // 1234.
                case 1: return Math.Round(amount, 0, MidpointRounding.AwayFromZero);
                // Any other index, including -1 with no selection, leaves the amount unchanged.
                default: return amount;
            }
        }

        /// <summary>
        /// Keeps the three sale payments from exceeding the total: when their sum is above it, the
        /// field that has focus is lowered to whatever the other two leave. Example: total 1000 and
        /// card 300; typing 900 in cash gives 1200, so cash becomes 1000 - 300 - 0 = 700. Setting
        /// Value raises ValueChanged again, but then the sum equals the total and nothing changes.
        /// </summary>
        private void CheckPaymentSum()
        {
            decimal total = 0;
            // The total is read back from the label; a missing currency word or an unparseable
            // number leaves total 0, and a zero total disables the cap.
            if (lblTotalSum != null && lblTotalSum.Text.Contains("тенге"))
            {
                string sumStr = lblTotalSum.Text.Replace("тенге", "").Trim();
                decimal.TryParse(sumStr, out total);
            }

            decimal cashSum = numCashPayment.Value;
            decimal cardSum = numCardPayment.Value;
            decimal mobileSum = numMobilePayment.Value;

            decimal totalEntered = cashSum + cardSum + mobileSum;

            if (totalEntered > total && total > 0)
            {
                // Only a focused field with a positive amount is lowered; if the other two alone
                // exceed the total, Math.Max stops at 0, and a change made while none of the
                // fields has focus is left as entered.
                if (numCashPayment.Focused && cashSum > 0)
                    numCashPayment.Value = Math.Max(0, total - cardSum - mobileSum);
                else if (numCardPayment.Focused && cardSum > 0)
                    numCardPayment.Value = Math.Max(0, total - cashSum - mobileSum);
                else if (numMobilePayment.Focused && mobileSum > 0)
                    numMobilePayment.Value = Math.Max(0, total - cashSum - cardSum);
            }
        }

        /// <summary>
        /// Applies the same cap to the three return amounts, against the grid total in the label
        /// rather than the original receipt's sum; it returns early while any of the three fields
        /// does not yet exist.
        /// </summary>
        private void CheckMixedPaymentSum()
        {
            if (numReturnCash == null || numReturnCard == null || numReturnMobile == null)
                return;

            decimal total = 0;
            // Unlike CheckPaymentSum, the label is parsed without checking for the currency word;
            // a failed parse leaves 0 and no cap.
            decimal.TryParse(lblTotalSum.Text.Replace("тенге", "").Trim(), out total);

            decimal cashSum = numReturnCash.Value;
            decimal cardSum = numReturnCard.Value;
            decimal mobileSum = numReturnMobile.Value;
            decimal totalEntered = cashSum + cardSum + mobileSum;

            if (totalEntered > total && total > 0)
            {
                if (numReturnCash.Focused && cashSum > 0)
                    numReturnCash.Value = Math.Max(0, total - cardSum - mobileSum);
                else if (numReturnCard.Focused && cardSum > 0)
                    numReturnCard.Value = Math.Max(0, total - cashSum - mobileSum);
                else if (numReturnMobile.Focused && mobileSum > 0)
                    numReturnMobile.Value = Math.Max(0, total - cashSum - cardSum);
            }
        }

        /// <summary>
        /// Returns the text between the first opening tag and the next matching closing tag,
        /// matched case-sensitively as plain strings: for "&lt;Mode&gt;1&lt;/Mode&gt;" and tag Mode
        /// it gives "1". A missing tag, a missing closing tag and empty content all return "", so
        /// callers cannot tell them apart; tags with attributes are not matched and entities are
        /// not unescaped.
        /// </summary>
        private string ExtractValue(string response, string tagName)
        {
            string openTag = "<" + tagName + ">";
            string closeTag = "</" + tagName + ">";
            int startIndex = response.IndexOf(openTag);
            if (startIndex >= 0)
            {
                startIndex += openTag.Length;
                int endIndex = response.IndexOf(closeTag, startIndex);
                // The strict comparison rules out both a missing closing tag (-1) and empty
                // content, where the closing tag starts right at startIndex.
                if (endIndex > startIndex)
                    return response.Substring(startIndex, endIndex - startIndex);
            }
            return "";
        }

        /// <summary>
        /// Tries both capitalisations of the error tag; returns "" when neither is there, which
        /// every caller treats as failure because it is not "0".
        /// </summary>
        private string GetErrorCodeFromResponse(string response)
        {
            string code = ExtractValue(response, "Errorcode");
            if (code == "") code = ExtractValue(response, "ErrorCode");
            return code;
        }

        /// <summary>
        /// Maps the register error codes handled here to Russian messages; any other code,
        /// including "", falls to the default text with the raw code appended.
        /// </summary>
        private string GetErrorMessageByCode(string code)
        {
            switch (code)
            {
                case "0": return "Ошибок нет. Операция выполнена успешно.";
                case "1": return "Неверный код пользователя.";
                case "2": return "Неверный пароль пользователя.";
                case "9": return "Не хватает наличности в денежном ящике.";
                case "11": return "Смена уже открыта.";
                case "13": return "Демонстрационный режим отключен настройкой ККМ.";
                case "24": return "Нет данных. Отчет мог быть напечатан частично.";
                case "25": return "Неизвестная ошибка, но операция могла выполниться.";
                case "39": return "ККМ заблокирована.";
                case "40": return "ККМ заблокирована по требованию ОФД.";
                case "41": return "Невозможно выполнить команду из-за ошибки принтера.";
                case "52": return "Недостаточно суммы для оплаты по чеку.";
                case "62": return "Отсутствует необходимое поле запроса.";
                case "63": return "Превышено время открытой смены (24 часа).";
                default: return "Неизвестный код ошибки: " + code;
            }
        }

        /// <summary>
        /// Posts one XML document to the root path of the configured address and returns the
        /// response body as text, without looking at the error code. The call is synchronous, so
        /// the calling handler and the window wait up to the 30-second timeout. A non-numeric port
        /// throws FormatException and network or HTTP failures throw WebException; every caller
        /// catches these.
        /// </summary>
        private string SendRawXml(string xml)
        {
            // The port is parsed on every call from the current text, so editing the connection
            // fields after connecting redirects later requests.
            string url = string.Format("http://{0}:{1}/", txtIpAddress.Text, int.Parse(txtPort.Text));
            // The body is encoded as UTF-8, matching the encoding named in each request's XML
            // declaration.
            byte[] data = Encoding.UTF8.GetBytes(xml);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/xml";
            request.Timeout = 30000;
            // No keep-alive: each poll and command opens a new connection and closes it after the
            // reply.
            request.KeepAlive = false;
            // ContentLength is set before the request stream is opened, which HttpWebRequest
            // requires for a body of known length.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            // The reply is read whole as UTF-8 and the response and reader are disposed on return.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
        }

        /// <summary>
        /// Replaces the five XML special characters with entities through SecurityElement.Escape,
        /// e.g. "A&amp;B" becomes "A&amp;amp;B", and turns null into "". Every typed text value
        /// placed into a request passes through here; constants, numbers and formatted dates are
        /// inserted directly.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return value == null ? "" : SecurityElement.Escape(value);
        }

        /// <summary>
        /// Returns true for an empty string; char.IsDigit accepts any Unicode decimal digit, not
        /// only ASCII 0 to 9.
        /// </summary>
        private bool IsAllDigits(string s)
        {
            foreach (char c in s) if (!char.IsDigit(c)) return false;
            return true;
        }

        // ============================================
        // ОБРАБОТЧИКИ
        // ============================================

        private void BtnConnect_Click(object sender, EventArgs e)
        {
            // Sends a Status request with its own 5-second timeout instead of SendRawXml, trimming
            // the address and port first. Only error code 0 marks the form connected; any other
            // reply, including one without an error tag, shows a failure and leaves the state
            // unchanged. A bad port, no reply or a timeout ends in the message box of the catch.
            try
            {
                string ip = txtIpAddress.Text.Trim();
                int port = int.Parse(txtPort.Text.Trim());
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Status><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password></Status>";
                byte[] data = Encoding.UTF8.GetBytes(xml);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/", ip, port));
                req.Method = "POST"; req.ContentType = "application/xml"; req.Timeout = 5000;
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string res = r.ReadToEnd();
                        if (GetErrorCodeFromResponse(res) == "0")
                        {
                            // This flag gates every command and the timer; enabling only one of
                            // the two buttons keeps connect and disconnect from being pressed
                            // twice in a row.
                            _isConnected = true;
                            lblStatus.Text = "Статус: ПОДКЛЮЧЕН К ККМ";
                            lblStatus.ForeColor = Color.Green;
                            btnConnect.Enabled = false;
                            btnDisconnect.Enabled = true;
                            // Polling starts only after a successful connect, so the first status
                            // refresh comes 5 seconds later.
                            statusTimer.Start();
                            MessageBox.Show("Подключение к ККМ успешно установлено!", "Успех",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show("Не удалось подключиться к ККМ!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Ошибка подключения: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Changes only local state; no request is sent to the register.
        /// </summary>
        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            _isConnected = false;
            lblStatus.Text = "Статус: ОТКЛЮЧЕН";
            lblStatus.ForeColor = Color.Red;
            btnConnect.Enabled = true;
            btnDisconnect.Enabled = false;
            statusTimer.Stop();
        }

        /// <summary>
        /// Polls the register every 5 seconds and rebuilds the status label: green for Mode 0,
        /// orange for Mode 1, overridden by red when the cover is open or paper is missing. Tags
        /// are matched as exact substrings, so a missing tag keeps the defaults and the previous
        /// colour. Any error is swallowed, so a lost connection leaves the last text in place and
        /// the flag stays true.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (_isConnected)
            {
                try
                {
                    string req = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Status><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password></Status>";
                    string resp = SendRawXml(req);

                    if (resp.Contains("<Mode>0</Mode>"))
                    {
                        lblStatus.ForeColor = Color.Green;
                    }
                    else if (resp.Contains("<Mode>1</Mode>"))
                    {
                        lblStatus.ForeColor = Color.Orange;
                    }

                    bool lidClosed = true;
                    // Coveropen 1 counts as open; a missing tag counts as closed.
                    if (resp.Contains("<Coveropen>1</Coveropen>"))
                        lidClosed = false;

                    bool paperPresent = true;
                    // Paperpresent 1 is read as no paper, the same reading GetKKMStatus uses,
                    // where only 0 shows paper as present.
                    if (resp.Contains("<Paperpresent>1</Paperpresent>"))
                        paperPresent = false;

                    // The text is rebuilt on every tick, so a warning disappears once its
                    // condition clears, and the longer connect message is replaced on the first
                    // tick.
                    string lblText = "Статус: ПОДКЛЮЧЕН";
                    if (!lidClosed) lblText += " | КРЫШКА ОТКРЫТА!";
                    if (!paperPresent) lblText += " | НЕТ БУМАГИ!";
                    lblStatus.Text = lblText;

                    if (!lidClosed || !paperPresent)
                        lblStatus.ForeColor = Color.Red;
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds a manually entered row without a barcode, then resets the inputs to their defaults
        /// for the next item. The sum is quantity times price, lowered by the discount percent or,
        /// only when no discount is set, raised by the markup, then rounded. Example: 2 × 1000 with
        /// markup 5 gives 2100.00; with discount 10 and markup 5 it gives 1800.00.
        /// </summary>
        private void AddItemFromForm()
        {
            decimal qty = numQuantity.Value;
            decimal price = numPrice.Value;
            decimal discount = numDiscountPercent.Value;
            decimal markup = numMarkupPercent.Value;
            string ntin = txtNtin.Text.Trim();

            decimal itemSum = qty * price;
            decimal finalSum = itemSum;

            if (discount > 0)
                finalSum = itemSum * (1 - discount / 100);
            else if (markup > 0)
                finalSum = itemSum * (1 + markup / 100);

            finalSum = RoundAmount(finalSum);

            // Values go in column order; Rows.Add raises RowsAdded, which has already refreshed
            // the total before the explicit call.
            dgvItems.Rows.Add("", txtProductName.Text, ntin, qty, price, discount, markup, finalSum);
            UpdateTotalSum();

            // Resetting quantity and price fires their ValueChanged handlers when the value
            // actually changes, each refreshing the total once more.
            txtProductName.Text = "Тестовый товар";
            numQuantity.Value = 1;
            numPrice.Value = 1000;
            numDiscountPercent.Value = 0;
            numMarkupPercent.Value = 0;
            txtNtin.Clear();

            // Focus returns to the name field, ready for the next manual item.
            txtProductName.Focus();
        }

        /// <summary>
        /// Adds a row for the scanned code using the name, quantity, price and percents currently
        /// in the form, without resetting them, so repeated scans with the same settings add
        /// identical rows. NTIN stays empty for scanned rows, and an empty or whitespace-only code
        /// does nothing.
        /// </summary>
        private void AddItemFromScanner()
        {
            string barcode = txtBarcodeScan.Text.Trim();
            if (!string.IsNullOrEmpty(barcode))
            {
                decimal qty = numQuantity.Value;
                decimal price = numPrice.Value;
                decimal discount = numDiscountPercent.Value;
                decimal markup = numMarkupPercent.Value;

                decimal itemSum = qty * price;
                decimal finalSum = itemSum;

                if (discount > 0)
                    finalSum = itemSum * (1 - discount / 100);
                else if (markup > 0)
                    finalSum = itemSum * (1 + markup / 100);

                finalSum = RoundAmount(finalSum);

                // The barcode goes into the first column, which PrintFiscalCheck prints as a
                // barcode only when the print checkbox is set.
                dgvItems.Rows.Add(barcode, txtProductName.Text, "", qty, price, discount, markup, finalSum);
                txtBarcodeScan.Clear();
                UpdateTotalSum();
                // Focus returns to the scan field so the next scan lands there.
                txtBarcodeScan.Focus();
            }
        }

        /// <summary>
        /// Sums the Sum cells of all rows and writes the result with two decimals and the currency
        /// word into the label, the format the payment checks parse back. Rows whose Sum is empty
        /// or unparseable add nothing. The total is rebuilt from zero on each call, so calling it
        /// repeatedly gives the same result.
        /// </summary>
        private void UpdateTotalSum()
        {
            decimal totalSum = 0;
            foreach (DataGridViewRow row in dgvItems.Rows)
            {
                if (!row.IsNewRow)
                {
                    decimal rowSum;
                    // The decimal stored by Rows.Add is turned to text and parsed back in the
                    // current culture, so the two steps agree.
                    if (row.Cells["Sum"].Value != null && decimal.TryParse(row.Cells["Sum"].Value.ToString(), out rowSum))
                        totalSum += rowSum;
                }
            }
            // The F2 format and the later parse both use the current culture, so the label
            // round-trips through CheckPaymentSum.
            lblTotalSum.Text = totalSum.ToString("F2") + " тенге";
        }

        /// <summary>
        /// Asks before emptying the list; on No nothing changes.
        /// </summary>
        private void ClearAllItems()
        {
            DialogResult result = MessageBox.Show("Очистить весь список товаров?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                dgvItems.Rows.Clear();
                UpdateTotalSum();
                // The log line is prepended so the newest entry stays on top.
                txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - Список товаров очищен\n" + txtInfo.Text;
            }
        }

        /// <summary>
        /// After confirmation, resets every return field to its starting value, logs the reset and
        /// shows a message; on No nothing changes.
        /// </summary>
        private void ClearReturnData()
        {
            DialogResult result = MessageBox.Show("Очистить все данные для возврата?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                txtReturnFiscalSign.Text = "";
                txtReturnKgdKkmId.Text = "";
                txtReturnTotalSum.Text = "0.00";
                dtReturnDateTime.Value = DateTime.Now;
                // Setting the boxes to unchecked fires their handlers; for mixed payment that
                // re-enables the single-type combo and disables the amount fields.
                chkReturnOffline.Checked = false;

                if (chkMixedPayment != null)
                    chkMixedPayment.Checked = false;

                if (cmbReturnPaymentType != null)
                    cmbReturnPaymentType.SelectedIndex = 0;
                // Set directly because assigning index 0 when it is already 0 raises no change
                // event.
                selectedReturnPaymentType = 0;

                if (numReturnCash != null)
                    numReturnCash.Value = 0;
                if (numReturnCard != null)
                    numReturnCard.Value = 0;
                if (numReturnMobile != null)
                    numReturnMobile.Value = 0;

                txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - Данные для возврата очищены\n" + txtInfo.Text;
                MessageBox.Show("Данные для возврата очищены!", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Builds and sends one FiscalCheck request from the grid, payments and return fields. The
        /// order is: connection and item checks, return validation with a mode confirmation, a
        /// payment check for sales, a return log entry, the XML body, a password-masked copy
        /// written to disk, then the request and its result. An early return sends nothing, though
        /// a mixed return may already have rewritten its cash amount; the list is cleared only
        /// after success.
        /// </summary>
        private void PrintFiscalCheck()
        {
            if (!_isConnected)
            {
                MessageBox.Show("Не подключен к ККМ!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Counted first so an empty list stops before any other validation or dialog.
            int itemCount = 0;
            foreach (DataGridViewRow row in dgvItems.Rows)
                if (!row.IsNewRow) itemCount++;

            if (itemCount == 0)
            {
                MessageBox.Show("Нет товаров для продажи/возврата!\n\nДобавьте хотя бы один товар.", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The total comes from the Sum cells, the same source as the label; the single return
            // payment and the mixed-return check both use this value.
            decimal totalSum = 0;
            foreach (DataGridViewRow row in dgvItems.Rows)
            {
                decimal rowSum;
                if (!row.IsNewRow && row.Cells["Sum"].Value != null &&
                    decimal.TryParse(row.Cells["Sum"].Value.ToString(), out rowSum))
                    totalSum += rowSum;
            }

            // Purchase (index 2) is grouped with sale, so it gets the sale payment check and the
            // sale payment block; return of purchase is grouped with returns.
            bool isReturn = (cmbOperation.SelectedIndex == 1 || cmbOperation.SelectedIndex == 3);
            bool isSale = (cmbOperation.SelectedIndex == 0 || cmbOperation.SelectedIndex == 2);

            if (isReturn)
            {
                List<string> missingFields = new List<string>();
                if (string.IsNullOrWhiteSpace(txtReturnFiscalSign.Text))
                    missingFields.Add("- Фискальный признак");
                if (string.IsNullOrWhiteSpace(txtReturnKgdKkmId.Text))
                    missingFields.Add("- РНМ ККМ (КГД)");
                // The exact text "0.00" is the field's initial value; other zero spellings such as
                // "0" pass here and are caught by the parse check below.
                if (string.IsNullOrWhiteSpace(txtReturnTotalSum.Text) || txtReturnTotalSum.Text == "0.00")
                    missingFields.Add("- Сумма чека основания");
                // Only the first failing date rule is reported: a future date, then a year before
                // 2000.
                if (dtReturnDateTime.Value > DateTime.Now)
                    missingFields.Add("- Дата и время чека основания (не может быть в будущем)");
                else if (dtReturnDateTime.Value.Year < 2000)
                    missingFields.Add("- Дата и время чека основания (некорректная дата)");
                else if (string.IsNullOrWhiteSpace(dtReturnDateTime.Value.ToString()))
                    missingFields.Add("- Дата и время чека основания");

                string modeText = chkReturnOffline.Checked ? "АВТОНОМНЫЙ" : "ОНЛАЙН";

                // All missing fields are collected and shown in one message, so the operator can
                // fill them in a single pass.
                if (missingFields.Count > 0)
                {
                    string msg = "Для выполнения возврата необходимо заполнить следующие поля:\n\n";
                    msg += string.Join("\n", missingFields);
                    msg += "\n\nПожалуйста, заполните все обязательные поля и повторите попытку.";

                    MessageBox.Show(msg, "Не заполнены обязательные поля", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                decimal returnSum = 0;
                // Parsed in the current culture; ParseQRCode writes the sum back in the same
                // culture, so a loaded value parses here.
                if (!decimal.TryParse(txtReturnTotalSum.Text, out returnSum) || returnSum <= 0)
                {
                    MessageBox.Show("Сумма чека основания должна быть больше 0!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A grid whose row sums are all 0, for example after editing quantities to 0,
                // stops a return here.
                if (totalSum <= 0)
                {
                    MessageBox.Show("Сумма возврата должна быть больше 0!\n\nДобавьте товары для возврата.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The icon turns to a warning for offline mode; answering No cancels without
                // sending anything.
                DialogResult modeResult = MessageBox.Show(
                    "Выбран " + modeText + " режим возврата!\n\n" +
                    "Убедитесь, что чек продажи был в " + modeText.ToLower() + " режиме.\n\n" +
                    "Продолжить?",
                    "Подтверждение режима",
                    MessageBoxButtons.YesNo,
                    chkReturnOffline.Checked ? MessageBoxIcon.Warning : MessageBoxIcon.Information
                );

                // Only No cancels; the dialog offers no other way to close with a different
                // answer.
                if (modeResult == DialogResult.No) return;
            }

            if (isSale)
            {
                // Sales and purchases need at least one positive payment; only its presence is
                // checked here and the amounts are sent as entered.
                if (numCashPayment.Value == 0 && numCardPayment.Value == 0 && numMobilePayment.Value == 0)
                {
                    MessageBox.Show("Заполните хотя бы один тип оплаты!\n(Наличные, Картой или Мобильные)", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // The summary is logged before the request body is built, so it appears even if the
            // mixed-payment step below cancels.
            if (isReturn)
            {
                string mode = chkReturnOffline.Checked ? "АВТОНОМНЫЙ" : "ОНЛАЙН";
                string paymentType = "";

                string returnInfo = "=== ДАННЫЕ ВОЗВРАТА ===\n";
                returnInfo += "Фискальный признак: " + txtReturnFiscalSign.Text + "\n";
                returnInfo += "РНМ ККМ: " + txtReturnKgdKkmId.Text + "\n";
                returnInfo += "Дата/время: " + dtReturnDateTime.Value.ToString("dd.MM.yyyy HH:mm:ss") + "\n";
                returnInfo += "Сумма основания: " + txtReturnTotalSum.Text + " тенге\n";
                returnInfo += "Режим: " + mode + "\n";
                returnInfo += "Сумма возврата: " + totalSum.ToString("F2") + " тенге\n";

                if (chkMixedPayment != null && chkMixedPayment.Checked)
                {
                    returnInfo += "Оплата: смешанная\n";
                    returnInfo += "  Наличные: " + (numReturnCash != null ? numReturnCash.Value.ToString("F2") : "0") + "\n";
                    returnInfo += "  Карта: " + (numReturnCard != null ? numReturnCard.Value.ToString("F2") : "0") + "\n";
                    returnInfo += "  Мобильные: " + (numReturnMobile != null ? numReturnMobile.Value.ToString("F2") : "0");
                }
                else
                {
                    // The display name is taken from the combo's current index; an index outside 0
                    // to 2 leaves it empty.
                    if (cmbReturnPaymentType != null)
                    {
                        switch (cmbReturnPaymentType.SelectedIndex)
                        {
                            case 0: paymentType = "НАЛИЧНЫМИ"; break;
                            case 1: paymentType = "КАРТОЙ"; break;
                            case 2: paymentType = "МОБИЛЬНЫЕ"; break;
                        }
                    }
                    returnInfo += "Оплата: " + paymentType;
                }

                txtInfo.Text = returnInfo + "\n" + txtInfo.Text;
            }

            // The request is built as indented text; SendRawXml encodes it as UTF-8.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            xml += "<FiscalCheck>\n";
            xml += "    <User>" + EscapeXml(txtUser.Text) + "</User>\n";
            xml += "    <Password>" + EscapeXml(txtPassword.Text) + "</Password>\n";
            // Demomode is always 0 in every request this form sends.
            xml += "    <Demomode>0</Demomode>\n";
            // The array order must match the operation combo's item order, since the combo index
            // selects the element.
            string[] operations = { "OPERATION_SELL", "OPERATION_SELL_RETURN", "OPERATION_BUY", "OPERATION_BUY_RETURN" };
            xml += "    <Operation>" + operations[cmbOperation.SelectedIndex] + "</Operation>\n";

            if (isReturn)
            {
                // Parsed again for the parent block; validation above has already ensured it is
                // positive.
                decimal originalSum = 0;
                decimal.TryParse(txtReturnTotalSum.Text, out originalSum);

                xml += "    <Parent>\n";
                xml += "        <FiscalSign>" + EscapeXml(txtReturnFiscalSign.Text) + "</FiscalSign>\n";
                xml += "        <DataTime>" + dtReturnDateTime.Value.ToString("dd.MM.yyyy HH:mm:ss") + "</DataTime>\n";
                xml += "        <KgdKkmId>" + EscapeXml(txtReturnKgdKkmId.Text) + "</KgdKkmId>\n";
                // The cast keeps only whole units: an original sum of 1500.75 goes out as 1500
                // bills.
                xml += "        <Total><Bills>" + (long)originalSum + "</Bills></Total>\n";
                xml += "        <IsOffline>" + (chkReturnOffline.Checked ? "1" : "0") + "</IsOffline>\n";
                xml += "    </Parent>\n";
            }

            xml += "    <Commodity>\n";
            foreach (DataGridViewRow row in dgvItems.Rows)
            {
                if (!row.IsNewRow)
                {
                    // The initial values are overwritten, because TryParse assigns 0 when a cell
                    // does not parse.
                    decimal qty = 1, price = 0, discount = 0, markup = 0;
                    decimal.TryParse(row.Cells["Qty"].Value.ToString(), out qty);
                    decimal.TryParse(row.Cells["Price"].Value.ToString(), out price);
                    decimal.TryParse(row.Cells["Discount"].Value.ToString(), out discount);
                    decimal.TryParse(row.Cells["Markup"].Value.ToString(), out markup);
                    // NTIN and barcode are checked for null, while name, quantity, price and
                    // percents are read directly, as Rows.Add always fills them.
                    string ntin = row.Cells["Ntin"].Value != null ? row.Cells["Ntin"].Value.ToString() : "";
                    string name = row.Cells["Name"].Value.ToString();
                    string barcode = row.Cells["Barcode"].Value != null ? row.Cells["Barcode"].Value.ToString() : "";

                    xml += "        <Item>\n";
                    xml += "            <Name>" + EscapeXml(name) + "</Name>\n";
                    // Quantity is sent in thousandths: 1.5 becomes 1500 and the minimum 0.001
                    // becomes 1.
                    xml += "            <Quantity>" + (long)(qty * 1000) + "</Quantity>\n";
                    xml += "            <Price>\n";
                    // Price is sent as whole bills with Coins fixed at 0, so 999.99 goes out as
                    // 999.
                    xml += "                <Bills>" + (long)price + "</Bills>\n";
                    xml += "                <Coins>0</Coins>\n";
                    xml += "            </Price>\n";
                    // Every item carries the same section text from the form.
                    xml += "            <Section>" + EscapeXml(txtSection.Text) + "</Section>\n";

                    // Percentages are also sent in thousandths, e.g. 12.5 becomes 12500; each tag
                    // is written only when its value is positive.
                    if (discount > 0)
                        xml += "            <DiscountPercent>" + (long)(discount * 1000) + "</DiscountPercent>\n";
                    if (markup > 0)
                        xml += "            <MarkupPercent>" + (long)(markup * 1000) + "</MarkupPercent>\n";

                    if (!string.IsNullOrEmpty(ntin))
                    {
                        // The NTIN block always uses type 2 and the escaped code as value.
                        xml += "            <NtinItem>\n                <Type>2</Type>\n                <Value>" + EscapeXml(ntin) + "</Value>\n            </NtinItem>\n";
                    }

                    if (!string.IsNullOrEmpty(barcode) && chkPrintBarcode.Checked)
                    {
                        // The type number is chosen only by code length: 13 characters give 2, 8
                        // give 3, 12 give 0 and any other length gives 8.
                        int barcodeType = 2;
                        if (barcode.Length == 13) barcodeType = 2;
                        else if (barcode.Length == 8) barcodeType = 3;
                        else if (barcode.Length == 12) barcodeType = 0;
                        else barcodeType = 8;

                        xml += "            <BarcodeItem>\n";
                        xml += "                <Type>" + barcodeType + "</Type>\n";
                        xml += "                <Value>" + EscapeXml(barcode) + "</Value>\n";
                        xml += "                <Height>64</Height>\n";
                        xml += "                <Width>3</Width>\n";
                        xml += "                <Pos>BELOW</Pos>\n";
                        xml += "                <Align>center</Align>\n";
                        xml += "            </BarcodeItem>\n";
                    }

                    xml += "        </Item>\n";
                }
            }
            xml += "    </Commodity>\n";

            xml += "    <Payments>\n";
            // Returns build their payments from the return panel; sales and purchases use the
            // three payment fields on the left.
            if (isReturn)
            {
                decimal returnSumValue = totalSum;

                if (chkMixedPayment != null && chkMixedPayment.Checked)
                {
                    decimal cashSum = numReturnCash != null ? numReturnCash.Value : 0;
                    decimal cardSum = numReturnCard != null ? numReturnCard.Value : 0;
                    decimal mobileSum = numReturnMobile != null ? numReturnMobile.Value : 0;

                    decimal totalEntered = cashSum + cardSum + mobileSum;
                    // Exact decimal equality is required. The difference is added to cash, so
                    // entering 700 by card against a return of 1000 makes cash 300. If more was
                    // entered than the return total, the difference is negative and lowers cash;
                    // when cash cannot cover it, nothing is sent.
                    if (totalEntered != returnSumValue)
                    {
                        string msg = "Сумма платежей не равна сумме возврата!\n\n" +
                                     "Сумма возврата: " + returnSumValue.ToString("F2") + " тенге\n" +
                                     "Сумма оплаты: " + totalEntered.ToString("F2") + " тенге\n\n" +
                                     "Автоматически скорректировать (добавить разницу к наличным)?";
                        DialogResult result = MessageBox.Show(msg, "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (result == DialogResult.Yes)
                        {
                            decimal diff = returnSumValue - totalEntered;
                            if (cashSum + diff < 0)
                            {
                                MessageBox.Show("Сумма картой и мобильными превышает сумму возврата!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                            cashSum = cashSum + diff;
                            numReturnCash.Value = cashSum;
                        }
                        else
                        {
                            return;
                        }
                    }

                    // Each positive amount becomes its own Payment element, so a zero amount is
                    // left out and the payment list may hold one to three entries.
                    if (cashSum > 0)
                    {
                        xml += "        <Payment>\n";
                        xml += "            <Paymenttype>PAYMENT_CASH</Paymenttype>\n";
                        xml += "            <Sum>\n";
                        xml += "                <Bills>" + (long)cashSum + "</Bills>\n";
                        xml += "                <Coins>0</Coins>\n";
                        xml += "            </Sum>\n";
                        xml += "        </Payment>\n";
                    }

                    if (cardSum > 0)
                    {
                        xml += "        <Payment>\n";
                        xml += "            <Paymenttype>PAYMENT_CARD</Paymenttype>\n";
                        xml += "            <Sum>\n";
                        xml += "                <Bills>" + (long)cardSum + "</Bills>\n";
                        xml += "                <Coins>0</Coins>\n";
                        xml += "            </Sum>\n";
                        xml += "        </Payment>\n";
                    }

                    if (mobileSum > 0)
                    {
                        xml += "        <Payment>\n";
                        xml += "            <Paymenttype>PAYMENT_MOBILE</Paymenttype>\n";
                        xml += "            <Sum>\n";
                        xml += "                <Bills>" + (long)mobileSum + "</Bills>\n";
                        xml += "                <Coins>0</Coins>\n";
                        xml += "            </Sum>\n";
                        xml += "        </Payment>\n";
                    }

                    // The mixed amounts are logged after any correction above, so the log shows
                    // what is sent.
                    txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - ВОЗВРАТ (смешанный): наличные=" + cashSum.ToString("F2") + ", карта=" + cardSum.ToString("F2") + ", мобильные=" + mobileSum.ToString("F2") + "\n" + txtInfo.Text;
                }
                else
                {
                    // Cash is the default when the index is outside 0 to 2.
                    string paymentType = "PAYMENT_CASH";
                    string paymentTypeName = "НАЛИЧНЫМИ";

                    // The combo's current index takes precedence over the stored field whenever
                    // the combo exists.
                    int selectedIndex = selectedReturnPaymentType;
                    if (cmbReturnPaymentType != null)
                        selectedIndex = cmbReturnPaymentType.SelectedIndex;

                    switch (selectedIndex)
                    {
                        case 0:
                            paymentType = "PAYMENT_CASH";
                            paymentTypeName = "НАЛИЧНЫМИ";
                            break;
                        case 1:
                            paymentType = "PAYMENT_CARD";
                            paymentTypeName = "КАРТОЙ";
                            break;
                        case 2:
                            paymentType = "PAYMENT_MOBILE";
                            paymentTypeName = "МОБИЛЬНЫЕ";
                            break;
                    }

                    txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - ВОЗВРАТ: тип оплаты = " + paymentTypeName + ", сумма = " + returnSumValue.ToString("F2") + " тенге\n" + txtInfo.Text;

                    xml += "        <Payment>\n";
                    xml += "            <Paymenttype>" + paymentType + "</Paymenttype>\n";
                    xml += "            <Sum>\n";
                    // The whole grid total is paid in the single chosen type, cut to whole units.
                    xml += "                <Bills>" + (long)returnSumValue + "</Bills>\n";
                    xml += "                <Coins>0</Coins>\n";
                    xml += "            </Sum>\n";
                    xml += "        </Payment>\n";
                }
            }
            else
            {
                // Each sale payment field with a positive value becomes its own Payment element,
                // cut to whole units.
                if (numCashPayment.Value > 0)
                {
                    xml += "        <Payment>\n";
                    xml += "            <Paymenttype>PAYMENT_CASH</Paymenttype>\n";
                    xml += "            <Sum>\n";
                    xml += "                <Bills>" + (long)numCashPayment.Value + "</Bills>\n";
                    xml += "                <Coins>0</Coins>\n";
                    xml += "            </Sum>\n";
                    xml += "        </Payment>\n";
                }
                if (numCardPayment.Value > 0)
                {
                    xml += "        <Payment>\n";
                    xml += "            <Paymenttype>PAYMENT_CARD</Paymenttype>\n";
                    xml += "            <Sum>\n";
                    xml += "                <Bills>" + (long)numCardPayment.Value + "</Bills>\n";
                    xml += "                <Coins>0</Coins>\n";
                    xml += "            </Sum>\n";
                    xml += "        </Payment>\n";
                }
                if (numMobilePayment.Value > 0)
                {
                    xml += "        <Payment>\n";
                    xml += "            <Paymenttype>PAYMENT_MOBILE</Paymenttype>\n";
                    xml += "            <Sum>\n";
                    xml += "                <Bills>" + (long)numMobilePayment.Value + "</Bills>\n";
                    xml += "                <Coins>0</Coins>\n";
                    xml += "            </Sum>\n";
                    xml += "        </Payment>\n";
                }
            }
            xml += "    </Payments>\n";

            // Without header text the ClisheStrings element is left out entirely.
            if (!string.IsNullOrEmpty(txtClishe.Text))
            {
                xml += "    <ClisheStrings>\n";
                // Splitting on line feed and trimming each piece also drops the carriage return
                // that a multiline text box inserts, and blank lines are skipped.
                string[] lines = txtClishe.Text.Split('\n');
                foreach (string line in lines)
                {
                    if (!string.IsNullOrEmpty(line.Trim()))
                        xml += "        <String>" + EscapeXml(line.Trim()) + "</String>\n";
                }
                xml += "    </ClisheStrings>\n";
            }

            // The paper cut and drawer flags come from the two sale-tab checkboxes.
            xml += "    <Perifery>\n";
            xml += "        <Cut>" + (chkCut.Checked ? "true" : "false") + "</Cut>\n";
            xml += "        <Drawer>" + (chkDrawer.Checked ? "true" : "false") + "</Drawer>\n";
            xml += "    </Perifery>\n";
            xml += "</FiscalCheck>";

            try
            {
                // The copy is written before sending, so a check is saved even when the request
                // then fails.
                string logDir = Application.StartupPath + "\\Logs";
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                // The file name carries the current time down to the second.
                string logFile = logDir + "\\check_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
                // Masks the password by replacing the exact escaped element written above; the
                // user name and the rest of the request stay in the file.
                string logXml = xml.Replace("<Password>" + EscapeXml(txtPassword.Text) + "</Password>", "<Password>***</Password>");
                // Any failure to create the folder or write the file is ignored and sending
                // continues.
                File.WriteAllText(logFile, logXml, Encoding.UTF8);
            }
            catch { }

            try
            {
                // Network and parse failures land in the catch below and show their message;
                // nothing is cleared then.
                string resp = SendRawXml(xml);
                string errorCode = GetErrorCodeFromResponse(resp);
                if (errorCode == "0")
                {
                    // The check number is tried in both capitalisations; if neither tag is present
                    // it shows as empty.
                    string checkNum = ExtractValue(resp, "CheckNumber");
                    if (checkNum == "") checkNum = ExtractValue(resp, "Checknumber");

                    string operationType = "";
                    switch (cmbOperation.SelectedIndex)
                    {
                        case 0: operationType = "ПРОДАЖА"; break;
                        case 1: operationType = "ВОЗВРАТ ПРОДАЖИ"; break;
                        case 2: operationType = "ПОКУПКА"; break;
                        case 3: operationType = "ВОЗВРАТ ПОКУПКИ"; break;
                    }

                    MessageBox.Show(operationType + " УСПЕШНО ВЫПОЛНЕНА!\n\nНомер чека: " + checkNum,
                        "УСПЕХ", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // After a sale or purchase the grid and payments are cleared for the next
                    // receipt; the operation type stays as selected.
                    if (isSale)
                    {
                        dgvItems.Rows.Clear();
                        UpdateTotalSum();
                        numCashPayment.Value = 0;
                        numCardPayment.Value = 0;
                        numMobilePayment.Value = 0;
                    }
                    else if (isReturn)
                    {
                        // After a return the operator decides whether to clear the list; payments
                        // are reset either way and the return fields are kept.
                        txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - " + operationType + " выполнен. Номер чека: " + checkNum + "\n" + txtInfo.Text;

                        DialogResult clearResult = MessageBox.Show("Возврат выполнен успешно!\n\nОчистить список товаров?",
                            "Вопрос", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (clearResult == DialogResult.Yes)
                        {
                            dgvItems.Rows.Clear();
                            UpdateTotalSum();
                        }

                        numCashPayment.Value = 0;
                        numCardPayment.Value = 0;
                        numMobilePayment.Value = 0;
                    }
                }
                else
                {
                    // An empty error code shows as the unknown-code message with nothing after it.
                    MessageBox.Show("ОШИБКА ККМ:\n\nКод: " + errorCode + "\n" + GetErrorMessageByCode(errorCode),
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the status tags into a report that replaces the whole log and is shown in a
        /// message box. Mode 0 and 1 map to online and offline; any other value or a missing tag
        /// shows unknown.
        /// </summary>
        private void GetKKMStatus()
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string r = SendRawXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Status><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password></Status>");
                string m = ExtractValue(r, "Mode");
                string mode = m == "0" ? "ОНЛАЙН" : (m == "1" ? "АВТОНОМНЫЙ" : "Неизвестно");
                string reg = ExtractValue(r, "Registration") == "1" ? "ЗАРЕГИСТРИРОВАН" : "НЕ ЗАРЕГИСТРИРОВАН";
                string shift = ExtractValue(r, "Shiftopen") == "1" ? "ОТКРЫТА" : "ЗАКРЫТА";
                string sn = ExtractValue(r, "Shiftnumber");
                string cn = ExtractValue(r, "Checknumber");
                // Only 0 counts as paper present and only 0 as drawer closed, so a missing tag
                // shows the alarm value; the cover tag alone tells missing from present.
                string paper = ExtractValue(r, "Paperpresent") == "0" ? "Есть" : "НЕТ БУМАГИ!";
                string drawer = ExtractValue(r, "Draweropened") == "0" ? "ЗАКРЫТ" : "ОТКРЫТ";

                string lid = "Не определяется";
                string lidVal = ExtractValue(r, "Coveropen");
                if (lidVal != "")
                    lid = lidVal == "0" ? "ЗАКРЫТА" : "ОТКРЫТА";

                // The cash balance line is added only when the tag is present.
                string cash = ExtractValue(r, "Cashbalance");

                string info = "=== СТАТУС ККМ ===\n\n";
                info += "Режим работы: " + mode + "\n";
                info += "Регистрация: " + reg + "\n";
                info += "Смена: " + shift + "\n";
                info += "Номер смены: " + sn + "\n";
                info += "Номер последнего чека: " + cn + "\n";
                info += "Состояние бумаги: " + paper + "\n";
                info += "Крышка принтера: " + lid + "\n";
                info += "Денежный ящик: " + drawer + "\n";
                if (cash != "") info += "Остаток в денежном ящике: " + cash + " тенге\n";

                txtInfo.Text = info;
                MessageBox.Show(info, "Статус ККМ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Succeeds only on error code 0; any other code, including the already-open-shift code,
        /// shows a generic error without the code.
        /// </summary>
        private void OpenShift()
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><OpenShift><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password><Demomode>0</Demomode></OpenShift>";
                string r = SendRawXml(xml);
                if (GetErrorCodeFromResponse(r) == "0")
                    MessageBox.Show("Смена успешно открыта!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Ошибка открытия смены!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Asks the register to reprint its last fiscal check, always with a paper cut; the sale
        /// tab's cut and drawer boxes are not used.
        /// </summary>
        private void RepeatLastDocument()
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Repeat><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password><Type>FiscalCheck</Type><Perifery><Cut>true</Cut></Perifery></Repeat>";
                string r = SendRawXml(xml);
                if (GetErrorCodeFromResponse(r) == "0")
                    MessageBox.Show("Последний чек перепечатан!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Ошибка!", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// The mode line is derived here from the two test results, online only when both report
        /// OK; it is not read from the register. The result replaces the log text.
        /// </summary>
        private void TestOFD()
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><TestConnection><User>" + EscapeXml(txtUser.Text) + "</User><Password>" + EscapeXml(txtPassword.Text) + "</Password></TestConnection>";
                string r = SendRawXml(xml);
                string inet = r.Contains("<TestInternet>OK</TestInternet>") ? "ДОСТУПЕН" : "НЕ ДОСТУПЕН";
                string ofd = r.Contains("<TestOFDServer>OK</TestOFDServer>") ? "ДОСТУПЕН" : "НЕ ДОСТУПЕН";
                string info = "=== ТЕСТ СВЯЗИ С ОФД ===\n\nИнтернет: " + inet + "\nСервер ОФД: " + ofd;
                info += "\nРежим ККМ: " + (inet == "ДОСТУПЕН" && ofd == "ДОСТУПЕН" ? "ОНЛАЙН" : "АВТОНОМНЫЙ");
                txtInfo.Text = info;
                MessageBox.Show(info, "Результат теста", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Deposits or withdraws the work-tab amount; only the whole part is sent, so 10000.50 goes
        /// out as 10000 bills. On failure the mapped message is shown, e.g. the insufficient-cash
        /// text for code 9.
        /// </summary>
        private void CashOperation(bool isDeposit)
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                decimal amount = numCashAmount.Value;
                string operation = isDeposit ? "ВНЕСЕНИЕ" : "ИЗЪЯТИЕ";
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
                xml += "<CashInOut>\n";
                xml += "    <User>" + EscapeXml(txtUser.Text) + "</User>\n";
                xml += "    <Password>" + EscapeXml(txtPassword.Text) + "</Password>\n";
                xml += "    <Demomode>0</Demomode>\n";
                xml += "    <Operation>" + (isDeposit ? "MONEY_PLACEMENT_DEPOSIT" : "MONEY_PLACEMENT_WITHDRAWAL") + "</Operation>\n";
                xml += "    <Sum>\n";
                xml += "        <Bills>" + (long)amount + "</Bills>\n";
                xml += "        <Coins>0</Coins>\n";
                xml += "    </Sum>\n";
                xml += "</CashInOut>";
                string resp = SendRawXml(xml);
                string errorCode = GetErrorCodeFromResponse(resp);
                if (errorCode == "0")
                    MessageBox.Show(operation + " на сумму " + amount.ToString("F2") + " тенге выполнено успешно!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("Ошибка при выполнении " + operation + "!\n" + GetErrorMessageByCode(errorCode), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Prints one of four reports; the type string selects the display name, and an unknown
        /// type returns before sending. Code 0 and code 24 count as printed and get a log line,
        /// codes 25, 39 and 41 give a possibly-printed warning, and any other code is an error.
        /// </summary>
        private void PrintReport(string reportType)
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string reportName = "";
                switch (reportType)
                {
                    case "REPORT_X": reportName = "X-отчет"; break;
                    case "REPORT_Z": reportName = "Z-отчет (закрытие смены)"; break;
                    case "REPORT_CASHIER": reportName = "Отчет по кассирам"; break;
                    case "REPORT_SECTION": reportName = "Отчет по секциям"; break;
                    default: return;
                }
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
                xml += "<Report>\n";
                xml += "    <User>" + EscapeXml(txtUser.Text) + "</User>\n";
                xml += "    <Password>" + EscapeXml(txtPassword.Text) + "</Password>\n";
                xml += "    <Demomode>0</Demomode>\n";
                xml += "    <Type>" + reportType + "</Type>\n";
                xml += "    <Perifery>\n";
                xml += "        <Cut>true</Cut>\n";
                xml += "    </Perifery>\n";
                xml += "</Report>";
                string resp = SendRawXml(xml);
                string errorCode = GetErrorCodeFromResponse(resp);

                if (errorCode == "0" || errorCode == "24")
                {
                    // Код 24 - нет данных, но отчет мог напечататься
                    if (errorCode == "24")
                    {
                        MessageBox.Show(reportName + " напечатан!\n\nВнимание: ККМ вернул предупреждение 'Нет данных',\nно отчет мог быть напечатан частично.", "Предупреждение",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show(reportName + " успешно напечатан!", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    txtInfo.Text = DateTime.Now.ToString("HH:mm:ss") + " - " + reportName + " напечатан\n" + txtInfo.Text;
                }
                else
                {
                    // Некоторые ошибки не критичны, отчет мог напечататься
                    string[] nonCriticalErrors = { "25", "39", "41" }; // Неизвестная ошибка, ККМ заблокирована, ошибка принтера
                    // A linear search over the short list of codes treated as possibly printed.
                    bool isNonCritical = false;
                    foreach (string err in nonCriticalErrors)
                    {
                        if (err == errorCode)
                        {
                            isNonCritical = true;
                            break;
                        }
                    }

                    if (isNonCritical)
                    {
                        // Не критическая ошибка - показываем предупреждение
                        MessageBox.Show(reportName + " возможно напечатан, но ККМ вернул ошибку:\n\n" +
                            GetErrorMessageByCode(errorCode) + "\n\nПроверьте чек на наличие отчета.",
                            "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        // Критическая ошибка
                        MessageBox.Show("Ошибка при печати " + reportName + "!\n\nКод: " + errorCode + "\n" + GetErrorMessageByCode(errorCode),
                            "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Sends a peripheral request with both flags written explicitly and a Beep block only for
        /// a positive duration. Success is silent; on failure the message names the first requested
        /// action, checked in the order cut, drawer, beep.
        /// </summary>
        private void TestPeriphery(bool cut, bool drawer, int beepDuration)
        {
            if (!_isConnected) { MessageBox.Show("Не подключен к ККМ!"); return; }
            try
            {
                string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Perifery>\n    <User>" + EscapeXml(txtUser.Text) + "</User>\n    <Password>" + EscapeXml(txtPassword.Text) + "</Password>\n";
                xml += "    <Demomode>0</Demomode>\n    <Cut>" + (cut ? "true" : "false") + "</Cut>\n    <Drawer>" + (drawer ? "true" : "false") + "</Drawer>\n";
                if (beepDuration > 0)
                    xml += "    <Beep>\n        <Duration>" + beepDuration + "</Duration>\n    </Beep>\n";
                xml += "</Perifery>";
                string resp = SendRawXml(xml);
                string errorCode = GetErrorCodeFromResponse(resp);
                if (errorCode != "0")
                {
                    string msg = "";
                    if (cut) msg = "Ошибка при отрезке бумаги!";
                    else if (drawer) msg = "Ошибка при открытии денежного ящика!";
                    else if (beepDuration > 0) msg = "Ошибка при воспроизведении звукового сигнала!";
                    MessageBox.Show(msg + "\n" + GetErrorMessageByCode(errorCode), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex) { MessageBox.Show("Ошибка: " + ex.Message); }
        }

        /// <summary>
        /// Fills the return fields from a scanned QR string in one of two ways. A URL whose query
        /// holds i= or f= is read as key=value pairs, sets online mode and returns early. Anything
        /// else is split on slashes and searched by pattern for a 10-digit fiscal sign, a short sum
        /// and a date, with a digit search as last resort; that path sets offline mode and clears
        /// the register number. Any exception is shown, leaving fields set before it in place.
        /// </summary>
        private void ParseQRCode(string qrData)
        {
            try
            {
                // Формат QR: параметры после '?' вида i=...&f=...&t=...&s=...
                if (qrData.Contains("?"))
                {
                    if (qrData.Contains("i=") || qrData.Contains("f="))
                    {
                        // Only the text between the first and the second question mark is used,
                        // and the pairs are split on ampersands.
                        string[] parts = qrData.Split('?')[1].Split('&');
                        foreach (string part in parts)
                        {
                            var keyValue = part.Split('=');
                            // A pair with no '=' or with more than one is skipped, so a value that
                            // itself contains '=' is ignored.
                            if (keyValue.Length == 2)
                            {
                                // Keys are compared in lower case; values are kept exactly as
                                // scanned.
                                string key = keyValue[0].ToLower();
                                string value = keyValue[1];

                                switch (key)
                                {
                                    case "i":
                                        txtReturnFiscalSign.Text = value;
                                        break;
                                    case "f":
                                        txtReturnKgdKkmId.Text = value;
                                        break;
                                    case "s":
                                        decimal sum = 0;
                                        // Parsed with the invariant culture, so a dot is the
                                        // decimal separator; it is shown in the current culture so
                                        // the return validation can parse it back.
                                        if (decimal.TryParse(value, System.Globalization.NumberStyles.Any,
                                            System.Globalization.CultureInfo.InvariantCulture, out sum))
                                        {
                                            txtReturnTotalSum.Text = sum.ToString("F2");
                                        }
                                        break;
                                    case "t":
                                        // Expects at least 15 characters: four year digits, two
                                        // month, two day, one separator character that is skipped,
                                        // then two each for hour, minute and second. Non-digits
                                        // throw FormatException and impossible values throw
                                        // ArgumentOutOfRangeException, both ending in the outer
                                        // catch.
                                        if (value.Length >= 15)
                                        {
                                            // Парсим дату и время
                                            DateTime date = new DateTime(
                                                int.Parse(value.Substring(0, 4)),
                                                int.Parse(value.Substring(4, 2)),
                                                int.Parse(value.Substring(6, 2)),
                                                int.Parse(value.Substring(9, 2)),
                                                int.Parse(value.Substring(11, 2)),
                                                int.Parse(value.Substring(13, 2))
                                            );
                                            dtReturnDateTime.Value = date;
                                        }
                                        break;
                                }
                            }
                        }

                        // Устанавливаем режим по умолчанию
                        chkReturnOffline.Checked = false;

                        // Устанавливаем тип оплаты по умолчанию
                        if (cmbReturnPaymentType != null)
                            cmbReturnPaymentType.SelectedIndex = 0;

                        // The message always states online mode, matching the setting made just
                        // above.
                        MessageBox.Show("Данные для возврата загружены!\n\n" +
                            "Фискальный признак: " + txtReturnFiscalSign.Text + "\n" +
                            "РНМ ККМ (КГД): " + txtReturnKgdKkmId.Text + "\n" +
                            "Дата и время: " + dtReturnDateTime.Value.ToString("dd.MM.yyyy HH:mm:ss") + "\n" +
                            "Сумма: " + txtReturnTotalSum.Text + " тенге\n" +
                            "Режим: ОНЛАЙН\n\n" +
                            "Проверьте правильность данных перед выполнением возврата!",
                            "QR код распознан", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Returning here keeps the slash-based search below from overwriting the
                        // values just read.
                        return;
                    }
                }

                // Если формат не распознан, разбираем строку по частям через '/'
                string[] segments = qrData.Split('/');
                // Each segment is tested by all three patterns independently, so one segment can
                // set more than one field and a later segment overwrites an earlier match.
                foreach (var part in segments)
                {
                    string clean = part.Trim();
                    // A leading colon, as in a label-value segment, is dropped before matching.
                    if (clean.StartsWith(":"))
                        clean = clean.Substring(1).Trim();

                    if (clean.Length >= 10)
                    {
                        // Takes the first run of digits in the segment and stops at the next
                        // non-digit; exactly 10 digits are accepted as the fiscal sign.
                        string sign = "";
                        foreach (char c in clean)
                            if (char.IsDigit(c))
                                sign += c;
                            else if (sign.Length > 0)
                                break;
                        if (sign.Length == 10)
                            txtReturnFiscalSign.Text = sign;
                    }

                    if (clean.Length >= 3 && clean.Length <= 7)
                    {
                        // Here all digits of the segment are joined, so "1 250" gives "1250"; 3 or
                        // 4 digits are taken as the sum in whole units unless they equal the
                        // fiscal sign text.
                        string sumStr = "";
                        foreach (char c in clean) if (char.IsDigit(c)) sumStr += c;
                        if (sumStr.Length >= 3 && sumStr.Length <= 4 && sumStr != txtReturnFiscalSign.Text)
                        {
                            decimal sum = decimal.Parse(sumStr);
                            txtReturnTotalSum.Text = sum.ToString("F2");
                        }
                    }

                    // The filter also drops the space between date and time, so a segment shaped
                    // like dd.MM.yyyy HH:mm:ss leaves exactly 18 kept characters.
                    if (clean.Contains(".") && clean.Contains(":"))
                    {
                        string dateTimeStr = "";
                        foreach (char c in clean)
                            if (char.IsDigit(c) || c == '.' || c == ':')
                                dateTimeStr += c;
                        // At least 18 kept characters are needed. The first 10 are read as the
                        // date and the next 8 as the time. DateTime.TryParse uses the current
                        // culture.
                        if (dateTimeStr.Length >= 18)
                        {
                            string datePart = dateTimeStr.Substring(0, 10);
                            string timePart = dateTimeStr.Substring(10, 8);
                            DateTime dt;
                            if (DateTime.TryParse(datePart + " " + timePart, out dt))
                                dtReturnDateTime.Value = dt;
                        }
                    }
                }

                // This is the last resort when no sum was found. From the first start position on,
                // it takes the longest digit substring of up to 7 digits with a value between 0 and
                // 100000, and stops there.
                if (string.IsNullOrEmpty(txtReturnTotalSum.Text) || txtReturnTotalSum.Text == "0.00")
                {
                    // The sum field is not reset at the start of parsing, so a sum left from an
                    // earlier load or typed by hand prevents this search.
                    string allDigits = "";
                    foreach (char c in qrData)
                        if (char.IsDigit(c))
                            allDigits += c;

                    bool found = false;
                    // For digits "0012345678" the search starts at position 0 and tries 7 digits
                    // first: "0012345" parses as 12345, which is in range, so the sum becomes
                    // 12345.00.
                    for (int i = 0; i < allDigits.Length && !found; i++)
                    {
                        for (int len = 7; len >= 1; len--)
                        {
                            if (i + len <= allDigits.Length)
                            {
                                string numStr = allDigits.Substring(i, len);
                                if (numStr.Length != 10 && numStr.Length >= 1)
                                {
                                    decimal sum;
                                    if (decimal.TryParse(numStr, out sum) && sum > 0 && sum < 100000)
                                    {
                                        txtReturnTotalSum.Text = sum.ToString("F2");
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // This path always marks the return offline and clears the register number, which
                // it cannot read, so the operator must type it in.
                chkReturnOffline.Checked = true;
                txtReturnKgdKkmId.Text = "";

                // The single payment type goes back to cash, as in the URL path.
                if (cmbReturnPaymentType != null)
                    cmbReturnPaymentType.SelectedIndex = 0;

                MessageBox.Show("Данные для возврата загружены!\n\n" +
                    "Фискальный признак: " + txtReturnFiscalSign.Text + "\n" +
                    "Дата и время: " + dtReturnDateTime.Value.ToString("dd.MM.yyyy HH:mm:ss") + "\n" +
                    "Сумма: " + txtReturnTotalSum.Text + " тенге\n" +
                    "Режим: АВТОНОМНЫЙ\n\n" +
                    "ВНИМАНИЕ! Поле 'РНМ ККМ (КГД)' заполните вручную!",
                    "QR код распознан", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors from parsing, such as an invalid date, end here; fields filled before the
                // error keep their new values.
                MessageBox.Show("Ошибка парсинга QR кода: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
