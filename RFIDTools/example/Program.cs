/*
 * Loads the EFID XML file named on the command line, prints each message it holds with its
 * document lines, then increments a run counter kept in a settings file beside the input.
 * GetRootElement decides whether the file is a container of messages or a single command, and both
 * cases are gathered into one list before printing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RFIDTools.SerializedObjects;
using RFIDTools.XMLConfig;
using RFIDTools.XMLTools;

namespace EfidExample
{
    /// <summary>
    /// Reads an EFID message or container file, prints what it holds, and counts the runs in a
    /// settings file beside it through XMLConfigParameters.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exit code 2 means wrong usage.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono EfidExample.exe MESSAGE.xml");
                return 2;
            }
            string status;
            SerializedEfidObject root = SerializedEfidObject.GetRootElement(new FileInfo(args[0]), out status);
            // Null means the file could not be read as a message; status explains why, and the
            // exit code is 1.
            if (root == null)
            {
                Console.WriteLine(status);
                return 1;
            }
            List<типСообщение> messages = new List<типСообщение>();
            if (root is XMLCommandContainer)
            {
                Console.WriteLine("Контейнер");
                // A container with no messages adds none.
                messages.AddRange((root as XMLCommandContainer).CommandContainer.Сообщение ?? new типСообщение[0]);
            }
            else
                messages.Add((root as XMLCommandInfo).CommandData);
            foreach (типСообщение message in messages)
            {
                Console.WriteLine("Сообщение {0} №{1}: {2} {3}", message.ВидСообщения, message.НомерСообщения, message.ВидДокумента, message.НомерДокумента);
                // A line without Номенклатура prints empty GTIN and product; one without
                // ОбъектУчета prints 0 tags.
                foreach (Строка line in message.СтрокиДокумента ?? new Строка[0])
                    Console.WriteLine("  {0} {1} x{2}, меток: {3}", line.Номенклатура == null ? "" : line.Номенклатура.GTIN, line.Номенклатура == null ? "" : line.Номенклатура.Товар, line.Количество, line.ОбъектУчета == null ? 0 : line.ОбъектУчета.Length);
            }

            // For example orders.xml becomes orders.settings.xml.
            string settingsFile = Path.ChangeExtension(args[0], ".settings.xml");
            XMLConfigParameters settings = File.Exists(settingsFile) ? new XMLConfigParameters(new FileInfo(settingsFile)) : new XMLConfigParameters { FileName = settingsFile };
            List<string> path = new List<string> { "Example", "Runs" };
            // Reads Example/Runs with 0 passed as the default and adds one, so a stored 3 is
            // written back as 4.
            int runs = settings.GetSingleValue(null, path, 0) + 1;
            settings.SetValue(new List<string> { "Example" }, new ValueParameter { Name = "Runs", Value = runs.ToString() }, true);
            settings.Save();
            Console.WriteLine("Runs in {0}: {1}", settingsFile, runs);
            return 0;
        }
    }
}
