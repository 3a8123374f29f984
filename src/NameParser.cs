/*
 * Runs an external parser executable on a file's name and turns the first usable line of its
 * output into a display name such as "Title S01E02". ParseFileName starts the process and reads
 * its standard output line by line. Each line is handed to GenerateName, which treats it as JSON
 * and builds the name from the title, season and episode fields. The first non-null name ends the
 * read, and null is returned if the output runs out first.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using System.IO;

namespace SubChan
{
    public class NameParser
    {
        /// <summary>
        /// The executable path is the application's base directory followed by a fixed subfolder,
        /// joined with a backslash.
        /// </summary>
        private string parser = AppDomain.CurrentDomain.BaseDirectory + "NameParser\\NameParser.exe";
        public string ParseFileName(string filename)
        {
            ProcessStartInfo psi = new ProcessStartInfo(parser)
            {   // pass the file name without extension as parameter
                Arguments = "\"" + Path.GetFileNameWithoutExtension(filename) + "\"",
                // hide the console window
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            // start the parser process
            using (Process process = Process.Start(psi))
            {
                // read the output of the process line by line
                while (!process.StandardOutput.EndOfStream)
                {
                    // retrieve the current output line 
                    string line = process.StandardOutput.ReadLine();
                    // A line that is not valid JSON makes deserialization throw, and that
                    // exception propagates out of this method.
                    string name = GenerateName(line);
                    // Returning here leaves the rest of the output unread, and the using block
                    // still disposes the process.
                    if (name != null)
                        return name;
                }
            }

            // return
            return null;
        }

        private string GenerateName(string data)
        {

            // Only a True followed by a comma is turned into the quoted string 'True', so a True
            // at the end of an object is left as it is.
            if(data.Contains(": True,"))
            {
                data = data.Replace(": True,", ": 'True',");
            }

            dynamic result = JsonConvert.DeserializeObject(data);


            if(result != null)
            {
                string returnString = "";
                // Generate Name
                if (result.season != null)
                    returnString = result.title + " " + GenerateSeasonNumber(result.season.ToString()) + (result.episode != null ? GenerateEpisodeNumber(result.episode.ToString()) : "");
                else
                    returnString = result.title;

                return returnString;
            }
            return null;
        }

        /// <summary>
        /// Pads a single-character number to two digits, so "3" becomes "S03" while "12" stays
        /// "S12" and "105" becomes "S105".
        /// </summary>
        private string GenerateSeasonNumber(string seasonNo)
        {
            if (seasonNo.Length == 1)
                return "S0" + seasonNo;
            return "S" + seasonNo;
        }
        /// <summary>
        /// Uses the same padding rule as the season, so "7" becomes "E07".
        /// </summary>
        private string GenerateEpisodeNumber(string episodeNo)
        {
            if (episodeNo.Length == 1)
                return "E0" + episodeNo;
            return "E" + episodeNo;
        }
    }
}
