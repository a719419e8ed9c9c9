/*
 * Command-line entry point of the export. It loads the dataset XML into SpesometroDataSet, picks
 * the UBL profile from the optional third argument, and writes one file per invoice header into a
 * profile-specific subfolder of the output folder. The exit code is 2 for too few arguments, 1 for
 * any exception and 0 once every invoice is written.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ElectronicInvoice.DataSources;

namespace ElectronicInvoice
{
    /// <summary>
    /// Start of the export: ElectronicInvoice invoices.xml output-folder [FrenchUblProfile].
    /// </summary>
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: ElectronicInvoice <dataset.xml> <output folder> [FrenchUblProfile]");
                return 2;
            }

            try
            {
                SpesometroDataSet dataSet = new SpesometroDataSet();
                dataSet.ReadXml(args[0], XmlReadMode.IgnoreSchema);
                UblExportProfile profile = UblExportProfiles.Parse(args.Length > 2 ? args[2] : null);
                PdpUblInvoiceExporter exporter = new PdpUblInvoiceExporter(dataSet, profile);
                // The subfolder is created if missing. WriteAllBytes overwrites any existing file
                // with the same name.
                string folder = Path.Combine(args[1], UblExportProfiles.GetDefaultFolderName(profile));
                Directory.CreateDirectory(folder);

                int progressive = 0;
                foreach (SpesometroDataSet.SpesometroBodyFatturaDTERow invoice in dataSet.SpesometroBodyFatturaDTE)
                {
                    // First throws InvalidOperationException when no customer has the invoice's
                    // CustomerId. The run then ends with code 1, and the files already written
                    // stay on disk. When customer ids are duplicated, the first matching row wins.
                    SpesometroDataSet.SpesometroCessionarioDTERow customer = dataSet.SpesometroCessionarioDTE.First(row => row.CustomerId == invoice.CustomerId);
                    // The pre-increment makes the first invoice "0001" and the second "0002". Past
                    // 9999 the number simply grows to five digits.
                    string path = Path.Combine(folder, exporter.CreateFileName(invoice, (++progressive).ToString("0000")));
                    File.WriteAllBytes(path, exporter.CreateXml(customer, invoice));
                    Console.WriteLine(path);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
