// Uses PelnoBex as a phone app would, with a stand-in reader paired: each line of standard input
// "cmd X" sends command X, and any other line is scanned by the reader.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using PelnoBex;
using Stubs;

namespace Example
{
    public static class Program
    {
        public static async Task Main()
        {
            using (var reader = new BarcodeReader("OPN2001", "(00:12:6A:00:00:01)"))
            {
                reader.Commands["Z1"] = "V1.0";
                var controller = new BluetoothController();
                var devices = await controller.GetPairedDevices();
                foreach (var device in devices)
                    Console.WriteLine("paired: " + device.DisplayName + " " + device.HostName);

                var answers = new BlockingCollection<string>();
                controller.OnBarcodeReceived += (sender, e) => answers.Add("barcode: " + e.Barcode.TrimEnd('\r'));
                controller.OnCommandStatusReceived += (sender, e) =>
                    answers.Add("command " + e.Command + ": " + (e.Status ? "ACK" : "NAK") + " " + e.ReturnedData);
                controller.ConnectToDevice(devices[0]);
                SpinWait.SpinUntil(controller.IsConnected);
                // Scan only once the reader has answered the request for command mode, as a person would.
                Thread.Sleep(500);

                string line, answer;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.StartsWith("cmd "))
                        controller.SendCommand(line.Substring(4));
                    else
                        reader.Scan(line);
                    Console.WriteLine(answers.TryTake(out answer, 3000) ? answer : "no answer");
                }
                controller.DisconnectFromDevice();
                Console.WriteLine("disconnected");
            }
        }
    }
}
