/*
 * Creates QuickGuide\ChannelInfo.xml from GuideData\xmltv.xml, both under the Windows directory's
 * ehome\BladeRunnerPro folder. It stops early if the output already exists or no channels are
 * found. A missing file or folder is reported on the console instead of ending the program.
 */
using System; 
using System.IO;

namespace ChannelIt
{
    class Program
    {
        static void Main()
        {
            Program prog = new Program();
            prog.Run();
        }

        private void Run()
        {
            Channels channels = new Channels();
            // With windir set to C:\Windows, this gives C:\Windows\ehome\BladeRunnerPro\. The
            // trailing backslash lets the subpaths below be appended directly.
            string repository = string.Format("{0}\\ehome\\BladeRunnerPro\\", Environment.GetEnvironmentVariable("windir"));

            try
            {
                Console.WriteLine("\nCreating ChannelInfo.xml...");
                // An existing file is never overwritten, so running the program again does
                // nothing.
                if (File.Exists(string.Format("{0}QuickGuide\\ChannelInfo.xml", repository)))
                {
                    Console.WriteLine("ChannelInfo.xml already exists.");
                    Console.WriteLine("Skipping process...");
                    return;
                }
                channels.ReadListingXml(string.Format("{0}GuideData\\xmltv.xml", repository));
                channels.GetChannels();
                Console.WriteLine(string.Format("Found {0} channels.", channels.MyChannels.Count));
                // When there are no channels, no output file is written.
                if (channels.MyChannels.Count == 0)
                {
                    Console.WriteLine("Skipping process...");
                    return; 
                }
                channels.CreateChannels();
                channels.WriteChannelXml(string.Format("{0}QuickGuide\\ChannelInfo.xml", repository));
                Console.WriteLine("Process complete...");
            }
            catch (FileNotFoundException fnfe)
            {
                Console.WriteLine(fnfe.Message);
                Console.WriteLine("Skipping process...");
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Console.WriteLine(dnfe.Message);
                Console.WriteLine("Skipping process...");
            }
            catch
            {
                // Any other exception is rethrown unchanged, keeping its stack trace.
                throw;
            }
        }
    }
}
