/*
 * Prints through the system CUPS queue by running lpstat, lp, lprm and lpadmin through
 * Helper.SystemCommand. Callbacks parse their output and set _printerName, _task and
 * _printFinished. InitPrinter takes the first printer listed by lpstat -a and then checks status.
 * Print clears the queue and spool and submits either a text file or a PDF built from a rendered
 * PNG. It then polls lpstat until the submitted job id leaves the not-completed list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Diagnostics;
using System.IO;

namespace Terminal.Providers.Hardware.Printer.StandardPrinter;

public class StandardPrinter : Printer
{
    string _printerName;
    bool _printFinished;
    string _task;
    bool _initialized;
    protected override int DotsPerLine { get; set; }

    public override PrintMode SupportedPrintModes => PrintMode.Graphic;

    public override string GetPrinterName() => "CUPS " + _printerName;

    /// <summary>
    /// 80 mm paper gives 576 dots per line and any other width gives 408. Only 58 mm paper gets an
    /// X offset of 7.2 dots per OffsetX unit; for example, OffsetX 5 gives 36.
    /// </summary>
    protected override void UpdatePaperWidth()
    {
        DotsPerLine = Settings.PaperWidth == PaperWidth._80mm ? 576 : 408;

        if (Settings.PaperWidth == PaperWidth._58mm)
            _offsetX = (int)(7.2f * Settings.OffsetX);
        else
            _offsetX = 0;
    }

    /// <summary>
    /// Starts at NoHardware. Any output line that mentions a printer and has no unplugged or
    /// disconnected marker sets Success, and no later line resets it.
    /// </summary>
    public override PrinterStatus GetStatus()
    {
        var printerResult = PrinterStatus.NoHardware;
        string result;
        Helper.SystemCommand("lpstat", "-p", null, true, false, (sender, EventArgs) =>
        {
            if (!string.IsNullOrEmpty(EventArgs.Data))
            {
                Logs.Printer.Info("Статус принтера CUPS {0}", EventArgs.Data);
                if ((EventArgs.Data.Contains("printer") || EventArgs.Data.Contains("принтер")) && !EventArgs.Data.Contains("Unplugged or turned off") && !EventArgs.Data.Contains("отключен"))
                    printerResult = PrinterStatus.Success;
            }
        }, out result, true);

        return printerResult;
    }

    protected override PrinterStatus InitPrinter(string portName)
    {
        _initialized = true;
        Helper.SystemCommand("lpstat", "-a", null, true, false, RedirectPrinterName, out _, true);

        return GetStatus();
    }

    void RedirectPrinterName(object sender, DataReceivedEventArgs args)
    {
        // Only the first non-empty line counts, and its first space-separated word becomes the
        // name; for example, "lab accepting requests" gives "lab".
        if (string.IsNullOrEmpty(args.Data) || !string.IsNullOrEmpty(_printerName)) return;

        _printerName = args.Data.Split(' ')[0];
        Logs.Printer.Debug("RedirectPrinterName '{0}'", args.Data);
    }

    protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
    {
        if (!_initialized) InitPrinter(string.Empty);

        // Reset so that a job id from an earlier print cannot be matched if lp reports no new one.
        _task = "0";

        // Failures while cleaning the queue and spool are swallowed, so printing still goes ahead.
        try
        {
            Thread.Sleep(1000);
            Helper.SystemCommand("lprm", null, null, true, false, null, out _, true);
            var isActived = false;
            Helper.SystemCommand("lpstat", "-a", null, true, false, (_, args) =>
            {
                if (string.IsNullOrEmpty(args.Data)) return;
                Logs.Printer.Debug(args.Data);
                if (args.Data.Contains("свободен")) isActived = true;
            }, out _, true);
            // The printer counts as active only if some lpstat -a line contains "свободен";
            // otherwise lpadmin -E enables it by name.
            if (!isActived)
                Helper.SystemCommand("lpadmin", $"-p \"{_printerName}\" -E", null, true, false, (_, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data)) Logs.Printer.Debug(args.Data);
                }, out _, true);

            // Очистка спула
            var dir = new DirectoryInfo("/var/spool/cups");
            var f = dir.GetFiles();
            foreach (var t in f)
            {
                if (t.Name.StartsWith("c") || t.Name.StartsWith("d"))
                    t.Delete();
            }
        }
        catch (Exception)
        {
        }

        try
        {
            if (cheque.Image == null)
            {
                var sw = new StreamWriter("cheque", false);
                sw.Write("\n" + cheque.Text);
                sw.Close();
                Helper.SystemCommand("lp", "cheque", null, true, false, RedirectGetTask, out _, true);
            }
            else
            {
                using (var bmp = PrintTextToBmp(cheque.Text, cheque.Image, 1))
                    bmp.Save("cheque.png");

                var result = false;
                string size;
                using (var image = Image.FromFile("cheque.png"))
                    size = ((int)(image.Width * 0.4f)) + "x" + ((int)(image.Height * 0.4f));
                using (var process = Helper.SystemCommand("./mconv.sh", size + " cheque.png", Directory.GetCurrentDirectory(), true, false, null, out _, false))
                {
                    result = process.ExitCode == 0;
                }

                if (!result)
                {
                    Logs.Printer.Warning("PDF не створений");
                    return PrinterStatus.UnexpectedError;
                }
                else Helper.SystemCommand("lp", "cheque.pdf", null, true, false, RedirectGetTask, out _, true);
            }

            Thread.Sleep(500);
            // Each round assumes the job is finished and lets RedirectWaitFinishPrint clear the
            // flag if the job is still listed, then waits 700 ms. After 30 rounds, about 21 s plus
            // command time, the result is UnexpectedError.
            for (var i = 0; i < 30; i++)
            {
                _printFinished = true;
                Helper.SystemCommand("lpstat", "-W not-completed", null, true, false, RedirectWaitFinishPrint, out _, true);
                Thread.Sleep(200);
                if (_printFinished)
                {
                    Logs.Printer.Debug("Печать завершена на {0}-й итерации", i + 1);
                    Thread.Sleep(1500);
                    return PrinterStatus.Success;
                }

                Thread.Sleep(500);
            }

            return PrinterStatus.UnexpectedError;
        }
        catch (Exception ex)
        {
            Logs.Printer.Error(ex.ToString());
            return PrinterStatus.UnexpectedError;
        }
    }

    /// <summary>
    /// Takes the first word containing '-' and keeps the text after its first '-'; for example,
    /// "request id is lab-42 (1 file(s))" gives "42".
    /// </summary>
    void RedirectGetTask(object sender, DataReceivedEventArgs args)
    {
        Logs.Printer.Debug("RedirectGetTask '{0}'", args.Data);
        if (string.IsNullOrEmpty(args.Data)) return;
        var data = args.Data.Split(' ');
        for (var i = 0; i < data.Length; i++)
        {
            if (!data[i].Contains("-")) continue;
            var index = data[i].IndexOf('-');
            _task = data[i].Substring(index + 1);
            Logs.Printer.Debug("Задание {0} помещено в очередь", _task);
            break;
        }
    }

    /// <summary>
    /// Looks only at the first word longer than three characters that contains the printer name. If
    /// the id after that word's first '-' equals _task, the job is still pending.
    /// </summary>
    void RedirectWaitFinishPrint(object sender, DataReceivedEventArgs args)
    {
        Logs.Printer.Debug("RedirectWaitFinishPrint '{0}'", args.Data);
        if (string.IsNullOrEmpty(args.Data)) return;
        var data = args.Data.Split(' ');
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i].Length <= 3 || !data[i].Contains(_printerName)) continue;
            var task = data[i].Substring(data[i].IndexOf('-') + 1);
            if (_task == task) _printFinished = false;
            break;
        }
    }
}
