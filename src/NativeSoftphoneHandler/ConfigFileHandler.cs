/*
 * Reads and rewrites entries in an INI-style text file whose path is held in the static configfile
 * field, which callers must set before any call. Sections are tracked line by line: a line equal
 * to "[segment]" opens the wanted section and any other bracketed line closes it. getParameter
 * scans for a value, and setParameter uses its answer to choose between rewriting or dropping an
 * existing line and having addParameter insert a new one. Both writers copy the file into a
 * tick-stamped temporary file and swap it in only when a change was made.
 */
using System;
using System.IO;

namespace NativeSoftphoneHandler
{
    class ConfigFileHandler
    {
        #region public methods
        public static string getParameter(string segment, string param)
        {
            string lineRead = null;
            string paramValue = null;
            bool found = false;
            using (StreamReader sr = new StreamReader(configfile))
            {
                while ((lineRead = sr.ReadLine()) != null)
                {
                    // The exact header line turns matching on and any other line starting with '['
                    // and containing ']' turns it off, so keys are only read between the wanted
                    // header and the next header.
                    if (lineRead == "[" + segment + "]")
                    {
                        found = true;
                    }
                    else if (lineRead.StartsWith("[") && lineRead.Contains("]"))
                    {
                        found = false;
                    }
                    if (found)
                    {
                        // The loop keeps scanning after a hit, so if the key appears twice in the
                        // section the later line wins; the value is the text after the first '='
                        // up to any next '=', e.g. "use_rport=0" gives "0".
                        if (lineRead.StartsWith(param))
                        {
                            string[] arr = lineRead.Split('=');
                            paramValue = arr[1];
                        }
                    }
                }
            }
            // Null when the section or the key is not found.
            return paramValue;
        }

        /// <summary>
        /// set a parameter, if null = remove param!
        /// </summary>
        public static bool setParameter(string segment, string param, string value)
        {
            // A key not yet present goes to addParameter instead of the rewrite below.
            if (getParameter(segment, param) == null) return addParameter(segment, param, value);

            string tempFile = configfile + "_tmp_" + DateTime.Now.Ticks.ToString();
            File.Create(tempFile).Close();

            bool done = false;
            bool found = false;
            using (StreamReader sr = new StreamReader(configfile))
            using (StreamWriter sw = new StreamWriter(tempFile))
            {
                string lineRead;
                bool skip;
                while ((lineRead = sr.ReadLine()) != null)
                {
                    skip = false;
                    if (lineRead == "[" + segment + "]")
                    {
                        found = true;
                    }
                    else if (lineRead.StartsWith("[") && lineRead.Contains("]"))
                    {
                        found = false;
                    }
                    if (found)
                    {
                        // The match here includes the '=', so "rport" matches "rport=1" but not
                        // "rport_x=1".
                        if (lineRead.StartsWith(param + "="))
                        {
                            // Either a real null or the literal string "null" drops the line from
                            // the copy instead of rewriting it.
                            if (value == null || value == "null")
                            {
                                skip = true;
                                done = true;
                            }
                            else
                            {
                                lineRead = param + "=" + value;
                                done = true;
                            }
                        }
                    }
                    if (!skip) sw.WriteLine(lineRead);
                }
            }

            // The original is replaced only when a line in the section was changed or dropped.
            if (done)
            {
                File.Delete(configfile);
                File.Move(tempFile, configfile);
            }

            return done;
        }

        #endregion

        #region private methods
        private static bool addParameter(string segment, string param, string value)
        {
            bool found = false;
            bool done = false;
            string tempFile = configfile + "_tmp_" + DateTime.Now.Ticks.ToString();
            using (StreamReader sr = new StreamReader(configfile))
            using (StreamWriter sw = new StreamWriter(tempFile))
            {
                string lineRead;

                while ((lineRead = sr.ReadLine()) != null)
                {

                    if (lineRead == "[" + segment + "]")
                    {
                        found = true;
                    }
                    else if (lineRead.StartsWith("[") && lineRead.Contains("]"))
                    {
                        found = false;
                    }
                    
                    sw.WriteLine(lineRead);

                    // This runs after the current line has been copied, so the new entry lands
                    // right below the section header as the section's first entry; done stops
                    // further inserts, and a missing section leaves the file untouched and returns
                    // false.
                    if (found && !done)
                    {
                        sw.WriteLine(param + "="  + value);
                        done = true;
                    }
                }
            }

            if (done)
            {
                File.Delete(configfile);
                File.Move(tempFile, configfile);
            }

            return done;
        }
        #endregion

        #region fields
        public static string configfile = null;
        #endregion
    }
}
