// Stand-in for PDFPrinting.NET (not served by NuGet here): the members Printerator.Print calls.
// Printing hands the PDF to CUPS with lp: the printer, the tray (the paper source's PPD keyword), sides from
// the duplex and scaling from Scale. A file that is not a PDF gives INVALID_PDF; a job lp refuses gives
// PRINT_FAILED. It keeps the licence owner and key it is given; it checks, makes and accepts no key.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace PdfPrintingNet
{
    public class PdfPrint
    {
        public enum ScaleTypes
        {
            ActualSize,
            FitToMargins,
            ShrinkToMargins
        }

        public enum Status
        {
            OK,
            INVALID_PDF,
            PRINT_FAILED
        }

        private readonly string licenseOwner;
        private readonly string licenseKey;

        public ScaleTypes Scale { get; set; } = ScaleTypes.ShrinkToMargins;
        public string PrinterName { get; set; }
        public Duplex DuplexType { get; set; } = Duplex.Default;
        public PaperSource PaperSource { get; set; }

        public PdfPrint(string licenseOwner, string licenseKey)
        {
            this.licenseOwner = licenseOwner;
            this.licenseKey = licenseKey;
        }

        public Status Print(string fileName)
        {
            return Submit(fileName, PrinterName, DuplexType);
        }

        public void PrintWithAdobe(string fileName, PrinterSettings printerSettings)
        {
            Submit(fileName, printerSettings.PrinterName, printerSettings.Duplex);
        }

        private Status Submit(string fileName, string printerName, Duplex duplex)
        {
            if (!IsPdf(fileName))
            {
                return Status.INVALID_PDF;
            }
            List<string> args = new List<string>();
            if (!String.IsNullOrEmpty(printerName))
            {
                args.Add("-d");
                args.Add(printerName);
            }
            if (PaperSource != null)
            {
                args.Add("-o");
                args.Add("InputSlot=" + InputSlotKeyword(printerName, PaperSource.SourceName));
            }
            if (duplex == Duplex.Simplex)
            {
                args.Add("-o");
                args.Add("sides=one-sided");
            }
            else if (duplex == Duplex.Vertical)
            {
                args.Add("-o");
                args.Add("sides=two-sided-long-edge");
            }
            else if (duplex == Duplex.Horizontal)
            {
                args.Add("-o");
                args.Add("sides=two-sided-short-edge");
            }
            args.Add("-o");
            args.Add(Scale == ScaleTypes.ActualSize ? "print-scaling=none" : Scale == ScaleTypes.FitToMargins ? "print-scaling=fit" : "print-scaling=auto");
            args.Add(fileName);

            StringBuilder arguments = new StringBuilder();
            foreach (string arg in args)
            {
                arguments.Append(" \"").Append(arg.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            ProcessStartInfo startInfo = new ProcessStartInfo("lp", arguments.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                using (Process lp = Process.Start(startInfo))
                {
                    lp.StandardOutput.ReadToEnd();
                    lp.StandardError.ReadToEnd();
                    lp.WaitForExit();
                    return lp.ExitCode == 0 ? Status.OK : Status.PRINT_FAILED;
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return Status.PRINT_FAILED;
            }
        }

        // CUPS names a tray by its PPD keyword ("*InputSlot Upper/Cassette: ..."); Mono gives its text.
        private static string InputSlotKeyword(string printerName, string sourceName)
        {
            string ppd = Path.Combine("/etc/cups/ppd", printerName + ".ppd");
            if (File.Exists(ppd))
            {
                foreach (string line in File.ReadLines(ppd))
                {
                    if (line.StartsWith("*InputSlot ") && line.Contains("/" + sourceName + ":"))
                    {
                        return line.Substring(11, line.IndexOf('/') - 11);
                    }
                }
            }
            return sourceName;
        }

        private static bool IsPdf(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }
            byte[] header = new byte[5];
            using (FileStream stream = File.OpenRead(fileName))
            {
                return stream.Read(header, 0, 5) == 5 && Encoding.ASCII.GetString(header) == "%PDF-";
            }
        }
    }
}
