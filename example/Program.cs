/*
 * Reads the one LDT file named on the command line, converts it to an order and prints that order
 * as indented JSON. Warnings and errors go to standard error, so standard output holds only JSON.
 * The exit code is 1 for a wrong argument count or any exception, and 0 otherwise.
 */
using FENVOLOR.Converters;
using FENVOLOR.FileFormats.LDT;
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

//Beispiel: liest die als Argument angegebene LDT-Datei, wandelt sie in einen Auftrag und gibt diesen als JSON aus.
if (args.Length != 1)
{
    Console.Error.WriteLine("Aufruf: dotnet run --project example -- <LDT-Datei>");
    return 1;
}
try
{
    LDT2LaboratoryOrder converter = new LDT2LaboratoryOrder();
    converter.WarningOccurred += (sender, e) => Console.Error.WriteLine("Warnung: " + e.Message);
    JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // Enums are written by name, for example "Male" rather than 1.
    options.Converters.Add(new JsonStringEnumConverter());
    Console.WriteLine(JsonSerializer.Serialize(converter.Convert(LDT.Load(args[0])), options));
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    if (ex.InnerException != null)
    {
        Console.Error.WriteLine(ex.InnerException.Message);
    }
    return 1;
}
