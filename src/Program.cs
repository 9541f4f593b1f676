/*
 * Command-line tool that loads the file named by the first argument into a HexFileInterpreter,
 * applies each "-crc16 start place" pair found in the arguments in order, and writes the
 * interpreter's generated lines to the path after the first "-o". Checks on arguments, hex values
 * or the output directory print an error and return early, which also skips the closing message.
 * Exceptions are caught and printed instead of ending the process.
 */
using System;
using System.Globalization;

namespace SP49_CRCAdderHex
{
    internal class Program
    {

        static void Main(string[] args)
        {
            try
            {
                // Six is the smallest full command: input file, "-crc16", start and place values,
                // "-o" and a path.
                if(args == null || args.Length < 6)
                {
                    Console.WriteLine("Error: Not enough input parameters!");
                    return;
                }
                var inputFile = args[0];
                if(!System.IO.File.Exists(inputFile))
                {
                    Console.WriteLine("Error: Inputfile does not exist!");
                    return;
                }
                var hfi = new HexFileInterpreter(new uint[]{0x10000800},new uint[]{0x4C00}, 0x6969);
                hfi.ReadInFile(inputFile);
                for (int i = 1; i < args.Length; i++)
                {
                    // The length check makes sure args[i+1] and args[i+2] exist; for i = 1 the
                    // array needs at least four entries.
                    if(args[i] == "-crc16" && args.Length >= i+1+2)
                    {
                        var startPointStr = args[i+1];
                        var destPointStr = args[i+2];
                        // HexNumber parsing rejects a "0x" prefix, so it is removed first:
                        // "0x1FFE" becomes "1FFE" and parses to 8190.
                        startPointStr = startPointStr.Replace("0x", "");
                        destPointStr = destPointStr.Replace("0x", "");
                        UInt32 startPoint = 0, destPoint = 0;
                        if(!UInt32.TryParse(startPointStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out startPoint))
                        {
                            Console.WriteLine("Error: StartForCRC has invalid format!");
                            return;
                        }
                        if(!UInt32.TryParse(destPointStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out destPoint))
                        {
                            Console.WriteLine("Error: PlaceForCRC has invalid format!");
                            return;
                        }
                        // The checked range ends one byte before the place value, so start 0x1000
                        // and place 0x1FFE cover 0x1000 through 0x1FFD.
                        hfi.AppendCRC16(startPoint, destPoint-1, destPoint);
                    }
                }
                // Output is handled in a second pass so every CRC is applied before the lines are
                // generated.
                for (int i = 1; i < args.Length; i++)
                {
                    if(args[i] == "-o" && args.Length >= i+1+1)
                    {
                        var outPath = args[i+1];
                        // A leading backslash is dropped so the path is taken relative to the
                        // working directory.
                        if(outPath.StartsWith("\\"))
                            outPath = outPath.Substring(1);
                        var outFile = hfi.GenerateHexString();
                        var directory = @"\";
                        if(outPath.Contains("\\"))
                        {
                            // The directory keeps everything up to and including the last
                            // backslash; without one it stays "\", the root of the current drive.
                            directory = outPath.Substring(0, outPath.LastIndexOf('\\')+1);
                            if(directory.StartsWith("\\"))
                                directory = directory.Substring(1);
                        }
                        if(!System.IO.Directory.Exists(directory))
                        {
                            Console.WriteLine("Error: Output-path does not exist!");
                            return;
                        }
                        // Passing false overwrites any existing file.
                        System.IO.StreamWriter sw = new System.IO.StreamWriter(outPath, false);
                        for (int k = 0; k < outFile.Length; k++)
                        {
                            sw.WriteLine(outFile[k]);
                        }
                        sw.Close();
                        Console.WriteLine("Output written to "+outPath+".");
                        // Only the first "-o" is used.
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Error, exception happened:");
                Console.WriteLine(e.Message);
                // A null inner exception prints an empty line.
                Console.WriteLine(e.InnerException);
                Console.WriteLine(e.StackTrace);
            }
            Console.WriteLine("Finished exeuction, exiting now.");
        }
    }
}
