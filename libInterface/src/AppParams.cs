/*
 * Stores named settings per plugin in an XML file under the user's application data folder,
 * keeping them in a static list that is loaded once and rewritten in full on every change.
 * readParams fills the list lazily on first use; the getters search it, while the setters and
 * deleteParam edit it and then call writeToFile. Values are kept as strings tagged with a type,
 * and the typed getters convert only when the tag matches the one their matching setter writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Xml;

namespace libInterface
{
    /// <summary>
    /// One setting: Plugin and Name together identify it, Value holds it as text and Type records
    /// which setter stored it.
    /// </summary>
    internal class AppParam
    {
        public string Plugin
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public string Type
        {
            get;
            set;
        }

        public bool Persistent
        {
            get;
            set;
        }

        public AppParam(string sPlugin, string sName, string sValue, string sType, bool bPersistent)
        {
            this.Plugin = sPlugin;
            Name = sName;
            Value = sValue;
            Type = sType;
            Persistent = bPersistent;
        }


    }

    public static class AppParams
    {
        /// <summary>
        /// Path of the settings file, read by readParams and overwritten by writeToFile.
        /// </summary>
        private static string ParamsFile = System.Windows.Forms.Application.UserAppDataPath+VersionInformation.Separator+"app_params.xml";

        /// <summary>
        /// Cached settings; null means not yet loaded, or the file was missing or unreadable, so
        /// the next readParams call tries again.
        /// </summary>
        private static List<AppParam> myParams = null;

        /// <summary>
        /// Attribute names used both when writing Parameter elements and when reading them back as
        /// DataSet columns, so reading and writing must agree; Name is the only capitalised one.
        /// </summary>
        private static string colPlugin = "plugin";
        private static string colName = "Name";
        private static string colValue = "value";
        private static string colType = "type";
        private static string colPersistent = "persistent";

        #region App Params Methods
        /// <summary>
        /// Loads the file into myParams only while the cache is null. DataSet.ReadXml turns each
        /// Parameter element into a row of table Parameter with one column per attribute. A missing
        /// plugin, Name or value column, or any exception, leaves the cache null. If the file does
        /// not exist the cache also stays null, which callers treat as no settings.
        /// </summary>
        private static void readParams()
        {
            if (myParams == null)
            {
                try
                {
                    if (File.Exists(ParamsFile))
                    {
                        myParams = new List<AppParam>();
                        DataSet mySet = new DataSet();

                        mySet.ReadXml(ParamsFile);
                        foreach (DataRow theRow in mySet.Tables["Parameter"].Rows)
                        {
                            // The column checks apply to the whole table, so failing them discards
                            // everything read so far.
                            if (!theRow.Table.Columns.Contains(colPlugin) ||
                                    !theRow.Table.Columns.Contains(colName) ||
                                    !theRow.Table.Columns.Contains(colValue)
                               )
                            {
                                myParams = null;
                                return;
                            }

                            // A missing or null type defaults to String, which getParamAsInt and
                            // getParamAsBool do not accept.
                            string type = "String";

                            if (theRow.Table.Columns.Contains(colType) && (theRow[colType] != System.DBNull.Value))
                            {
                                type = (string)theRow[colType];
                            }

                            bool persistent = true;
                            if (theRow.Table.Columns.Contains(colPersistent) && (theRow[colPersistent] != System.DBNull.Value))
                            {
                                // Any text other than true in any letter case, for example yes,
                                // reads as false.
                                persistent = ((string)theRow[colPersistent]).ToLower().Equals("true");
                            }

                            AppParam ap = new AppParam((string)theRow[colPlugin],
                                                       (string)theRow[colName],
                                                       (string)theRow[colValue],
                                                       type,
                                                       persistent);
                             myParams.Add(ap);
                        }
                    }
                }
                catch
                {
                    myParams = null;
                }
            }
        }

        /// <summary>
        /// Serialises every entry as a Parameter element with attributes under a
        /// CardManagerParameters root with version 0.1 and replaces the file. Persistent is not
        /// written, so entries read back later default to persistent. Any error, including a null
        /// myParams, gives false.
        /// </summary>
        private static bool writeToFile()
        {
            try
            {
                XmlDocument doc = new XmlDocument();

                // The root is written directly through WriteTo without being added to doc.
                XmlNode main = doc.CreateElement("CardManagerParameters");
                XmlNode node;
                XmlAttribute attrib = doc.CreateAttribute("version");
                attrib.InnerText = "0.1";
                main.Attributes.Append(attrib);

                foreach (AppParam ap in myParams)
                {
                    node = doc.CreateElement("Parameter");

                    attrib = doc.CreateAttribute(colPlugin);
                    attrib.InnerText = ap.Plugin;
                    node.Attributes.Append(attrib);

                    attrib = doc.CreateAttribute(colName);
                    attrib.InnerText = ap.Name;
                    node.Attributes.Append(attrib);

                    attrib = doc.CreateAttribute(colType);
                    attrib.InnerText = ap.Type;
                    node.Attributes.Append(attrib);

                    attrib = doc.CreateAttribute(colValue);
                    attrib.InnerText = ap.Value;
                    node.Attributes.Append(attrib);
                    node.Attributes.Append(attrib);

                    main.AppendChild(node);
                }

                // With a null encoding XmlTextWriter writes UTF-8; an existing file is
                // overwritten.
                XmlTextWriter myWriter = new XmlTextWriter(ParamsFile, null);
                main.WriteTo(myWriter);
                myWriter.Close();

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Updates Value and Type of the first entry with the same Plugin and Name, or appends a
        /// new entry, then rewrites the whole file. Matching is case-sensitive, and an existing
        /// entry keeps its old Persistent flag. When nothing could be loaded a new list is started,
        /// so the file is rewritten holding only this entry.
        /// </summary>
        private static bool setParam(string Plugin, string Name, string Value, string type, bool bPersistent)
        {
            readParams();
            bool found = false;
            if (myParams != null)
            {
                foreach (AppParam ap in myParams)
                {
                    if (ap.Plugin.Equals(Plugin) && ap.Name.Equals(Name))
                    {
                        ap.Value = Value;
                        ap.Type = type;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    AppParam myParam = new AppParam(Plugin,
                                                        Name,
                                                            Value,
                                                                type,
                                                                    bPersistent);
                    myParams.Add(myParam);
                }
            }
            else
            {
                myParams = new List<AppParam>();
                AppParam myParam = new AppParam(Plugin, 
                                                    Name, 
                                                        Value, 
                                                            type,
                                                                bPersistent);
                myParams.Add(myParam);
            }

            return writeToFile();
        }
        
        /// <summary>
        /// Removes the first entry matching Plugin and Name and rewrites the file. Returns true
        /// without writing when nothing is loaded or no entry matches, so deleting an absent
        /// setting counts as success.
        /// </summary>
        public static bool deleteParam(string Plugin, string Name)
        {
            readParams();
            if (myParams == null)
            {
                return true;
            }

            foreach (AppParam ap in myParams)
            {
                if (ap.Plugin.Equals(Plugin) && ap.Name.Equals(Name))
                {
                    // Returning right after Remove ends the foreach, which would throw if it went
                    // on over the changed list.
                    myParams.Remove(ap);
                    return writeToFile();
                }
            }

            return true;
        }

        public static bool setString(string Plugin, string Name, string Value)
        {
            return setParam(Plugin, Name, Value, "String", true);
        }

        /// <summary>
        /// Stored as decimal text tagged Int, for example 42 becomes the text 42 with type Int.
        /// </summary>
        public static bool setInt(string Plugin, string Name, int Value)
        {
            return setParam(Plugin, Name, Value.ToString(), "Int", true);
        }

        /// <summary>
        /// bool.ToString gives True or False, which Convert.ToBoolean reads back in getParamAsBool.
        /// </summary>
        public static bool setBool(string Plugin, string Name, bool Value)
        {
            return setParam(Plugin, Name, Value.ToString(), "bool", true);
        }

        /// <summary>
        /// Linear search returning the first entry with exactly this Plugin and Name, or null if
        /// none matches or nothing is loaded.
        /// </summary>
        private static AppParam getAppParam(string Plugin, string Name)
        {
            readParams();
            if (myParams != null)
            {
                foreach (AppParam ap in myParams)
                {
                    if (ap.Plugin.Equals(Plugin) && ap.Name.Equals(Name))
                    {
                        return ap;
                    }
                }
            }
            return null;
        }

        public static string getParam(string Plugin, string Name)
        {
            AppParam ap = getAppParam(Plugin, Name);
            
            if (ap != null)
            {
                return ap.Value;
            }
            // A missing setting reads as an empty string, the same as a stored empty value.
            return "";
        }

        public static int getParamAsInt(string Plugin, string Name)
        {
            AppParam ap = getAppParam(Plugin, Name);

            // Only entries tagged Int are converted; a missing or differently typed entry gives
            // -1, which cannot be told apart from a stored -1. Convert.ToInt32 throws on text that
            // is not a valid integer.
            if ((ap != null) && (ap.Type == "Int"))
            {
                return Convert.ToInt32(ap.Value);
            }

            return -1;
        }

        public static bool getParamAsBool(string Plugin, string Name)
        {
            AppParam ap = getAppParam(Plugin, Name);

            // Entries that are missing or not tagged bool read as false.
            if ((ap != null) && (ap.Type == "bool"))
            {
                return Convert.ToBoolean(ap.Value);
            }

            return false;
        }

        /// <summary>
        /// True whenever getAppParam finds an entry, whatever its type.
        /// </summary>
        public static bool hasParam(string Plugin, string Name)
        {
            AppParam ap = getAppParam(Plugin, Name);

            if (ap != null)
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
