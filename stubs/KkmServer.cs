// A stand-in for the fiscal cash register (KKM), not the device: an HTTP server on 127.0.0.1 that
// answers the XML commands that MainForm posts, with a small state of shift, check number and cash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace KkmStub
{
    public class KkmServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string user;
        private readonly string password;
        private bool shiftOpen;
        private int shiftNumber;
        private int checkNumber;
        private decimal cashBalance;

        public bool CoverOpen { get; set; }
        public bool PaperOut { get; set; }
        public List<string> Received { get; } = new List<string>();

        public KkmServer(int port, string user, string password)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.user = user;
            this.password = password;
        }

        public static void Main(string[] args)
        {
            string[] values = args.Where(a => !a.StartsWith("--")).ToArray();
            int port = values.Length > 0 ? int.Parse(values[0]) : 6001;
            KkmServer server = new KkmServer(port, values.Length > 1 ? values[1] : "Admin", values.Length > 2 ? values[2] : "root");
            server.CoverOpen = args.Contains("--cover-open");
            server.PaperOut = args.Contains("--no-paper");
            server.Start();
            Console.WriteLine("KKM stand-in on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string answer;
                lock (this)
                {
                    answer = Answer(XElement.Parse(body));
                    Received.Add(body);
                }
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/xml";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private string Answer(XElement request)
        {
            string command = request.Name.LocalName;
            List<XElement> fields = new List<XElement>();
            int code = Execute(command, request, fields);
            Console.WriteLine(command + ": " + code);
            return new XElement(command, new XElement("Errorcode", code), fields).ToString();
        }

        private int Execute(string command, XElement request, List<XElement> fields)
        {
            if ((string)request.Element("User") != user) return 1;
            if ((string)request.Element("Password") != password) return 2;
            bool prints = command == "FiscalCheck" || command == "Repeat" || command == "Report" || (command == "Perifery" && (string)request.Element("Cut") == "true");
            if (prints && (CoverOpen || PaperOut)) return 41;
            switch (command)
            {
                case "Status":
                    fields.Add(new XElement("Mode", 0));
                    fields.Add(new XElement("Registration", 1));
                    fields.Add(new XElement("Shiftopen", shiftOpen ? 1 : 0));
                    fields.Add(new XElement("Shiftnumber", shiftNumber));
                    fields.Add(new XElement("Checknumber", checkNumber));
                    fields.Add(new XElement("Paperpresent", PaperOut ? 1 : 0));
                    fields.Add(new XElement("Draweropened", 0));
                    fields.Add(new XElement("Coveropen", CoverOpen ? 1 : 0));
                    fields.Add(new XElement("Cashbalance", cashBalance));
                    return 0;
                case "OpenShift":
                    if (shiftOpen) return 11;
                    shiftOpen = true;
                    shiftNumber++;
                    return 0;
                case "FiscalCheck":
                    return FiscalCheck(request, fields);
                case "Repeat":
                    return checkNumber == 0 ? 24 : 0;
                case "TestConnection":
                    fields.Add(new XElement("TestInternet", "OK"));
                    fields.Add(new XElement("TestOFDServer", "OK"));
                    return 0;
                case "CashInOut":
                    decimal sum = Bills(request.Element("Sum"));
                    string operation = (string)request.Element("Operation");
                    if (operation == "MONEY_PLACEMENT_DEPOSIT") cashBalance += sum;
                    if (operation == "MONEY_PLACEMENT_WITHDRAWAL")
                    {
                        if (sum > cashBalance) return 9;
                        cashBalance -= sum;
                    }
                    return 0;
                case "Report":
                    if (!shiftOpen) return 24;
                    if ((string)request.Element("Type") == "REPORT_Z") shiftOpen = false;
                    return 0;
                case "Perifery":
                    return 0;
                default:
                    return 62;
            }
        }

        private int FiscalCheck(XElement request, List<XElement> fields)
        {
            string operation = (string)request.Element("Operation");
            XElement commodity = request.Element("Commodity");
            XElement payments = request.Element("Payments");
            if (operation == null || commodity == null || payments == null) return 62;

            decimal total = 0;
            foreach (XElement item in commodity.Elements("Item"))
            {
                decimal sum = (decimal)item.Element("Quantity") / 1000 * Bills(item.Element("Price"));
                if (item.Element("DiscountPercent") != null) sum *= 1 - (decimal)item.Element("DiscountPercent") / 100000;
                else if (item.Element("MarkupPercent") != null) sum *= 1 + (decimal)item.Element("MarkupPercent") / 100000;
                total += sum;
            }
            decimal paid = 0, cash = 0;
            foreach (XElement payment in payments.Elements("Payment"))
            {
                decimal sum = Bills(payment.Element("Sum"));
                paid += sum;
                if ((string)payment.Element("Paymenttype") == "PAYMENT_CASH") cash += sum;
            }

            if ((operation == "OPERATION_SELL" || operation == "OPERATION_BUY") && paid < total) return 52;
            // Change is given from the cash payment.
            cash -= Math.Min(cash, Math.Max(0, paid - total));
            bool cashIn = operation == "OPERATION_SELL" || operation == "OPERATION_BUY_RETURN";
            if (!cashIn && cash > cashBalance) return 9;
            cashBalance += cashIn ? cash : -cash;

            if (!shiftOpen)
            {
                shiftOpen = true;
                shiftNumber++;
            }
            checkNumber++;
            fields.Add(new XElement("CheckNumber", checkNumber));
            return 0;
        }

        private static decimal Bills(XElement sum)
        {
            return (decimal)sum.Element("Bills");
        }
    }
}
