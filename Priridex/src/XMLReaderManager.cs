/*
 * Reads XML files back as re-serialised strings and turns a schema-validated action-list XML
 * string into Action objects appended to ActionList.myList. ReadActionList loads a schema from the
 * location held in settings and builds a validating reader over the input. It then walks the nodes
 * with a two-string state machine: currentNode and parentNode. An action element creates the
 * object, a child element selects the field, the following text node fills it, and the action's
 * end element appends it. Validation problems reach ValidationEvent, which clears the static
 * validationFlag that the read loop checks after every node. A login element ends the loop early
 * and is reported through the login reference.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using Priridex.Actions;
using Priridex.FileHandling;
using Priridex.Logging;
using Priridex.Settings;
using System.IO;
using System.Windows.Forms;

namespace Priridex
{
    /// <summary>
    /// Used through the single Instance object for ReadActionList, while ReadXmlFile is static and
    /// needs no instance.
    /// </summary>
    public class XMLReaderManager
    {
        #region Constants
        /// <summary>
        /// Action element names are matched case-insensitively. Child names other than KEY, VALUE
        /// and DATA are upper-cased and then compared exactly to these constants, and end elements
        /// are also matched after upper-casing.
        /// </summary>
        private const string ACTIONLIST = "ACTION_LIST";
        private const string FILEDOWNLOAD = "FILE_DOWNLOAD";
        private const string MEDIADOWNLOAD = "MEDIA_DOWNLOAD";
        private const string UPDATEDOWNLOAD = "UPDATE_DOWNLOAD";
        private const string FILEDELETE = "FILE_DELETE";
        private const string SETCONFIG = "SET_CONFIGURATION";
        private const string EXPIREDLOGIN = "EXPIRED_LOGIN";
        private const string INVALIDLOGIN = "INVALID_LOGIN";
        private const string ACCESSURL = "ACCESS_URL";
        private const string RESPONSEURL = "RESPONSE_URL";
        private const string FILENAME = "FILE";
        private const string LOCATION = "LOCATION";
        private const string ACTIONTIME = "ACTION_TIME";
        private const string MD5 = "MD5";
        private const string ENCRYPTION = "ENCRYPTION_DATA";
        private const string SIZE = "SIZE";
        private const string KEY = "KEY";
        private const string VALUE = "VALUE";
        private const string DATA = "DATA";
        private const string CONVERSION = "DATA_CONVERSION";

        #endregion

        /// <summary>
        /// Returns the object created once when the type is initialised; no other instance is made
        /// here.
        /// </summary>
        public static XMLReaderManager Instance
        {
            get { return instance; }
        }

        private static XMLReaderManager instance = new XMLReaderManager();
        /// <summary>
        /// Holds the validating reader of the current ReadActionList call and is closed on both
        /// normal and validation-failure exits.
        /// </summary>
        private XmlReader xmlValidator;

        /// <summary>
        /// Read the XML file and return its contents as a string.
        /// </summary>
        /// <param name="path">File to be read out</param>
        /// <returns>Formatted XML as a string</returns>
        public static string ReadXmlFile(string path)
        {
            string xmlString = string.Empty;

            // A missing path gives an empty string without logging, the same result as an empty or
            // unparsable file.
            if (!File.Exists(path))
                return string.Empty;

            FileInfo fileInformation = new FileInfo(path);

            // A zero-length file is rejected before Load, which would otherwise throw for the
            // missing root element.
            if (fileInformation.Length == 0)
                return string.Empty;

            XmlDocument document = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // file.
            document.XmlResolver = null;

            // saves the contents of the file inside the object
            try
            {
                // Parse errors are logged and turned into an empty string, so callers cannot tell
                // a bad file from a missing one.
                document.Load(path);
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_ERROR, "Error loading XML: " + ex.Message);
                return string.Empty;
            }

            if (null != document)
            {
                // The document is re-serialised rather than copied, so formatting may differ from
                // the file, and any XML declaration is written with the StringWriter's UTF-16
                // encoding.
                using (StringWriter sw = new StringWriter())
                {
                    // save the xml string variable with the contents of the document
                    document.Save(sw);

                    xmlString = sw.ToString();
                }
            }

            return xmlString;
        }

        /// <summary>
        /// Static, reset to true at the start of each ReadActionList call and set false by
        /// ValidationEvent; every call shares this one flag.
        /// </summary>
        static bool validationFlag = true;

        /// <summary>
        /// Read list of XML actions and turn into commands than can be processed by clients
        /// </summary>
        /// <param name="xml">XML to be parsed</param>
        public bool ReadActionList(string xml, ref Program.LoginSetting login)
        {
            // Returns true when reading ends without a validation error, including when a login
            // element stops it early. It returns false on a validation error or any caught
            // exception, and in that case actions already appended stay in ActionList.myList.
            const string defaultMessage = "Unable to parse action list";
            validationFlag = true;
            // Stays valid unless an EXPIRED_LOGIN or INVALID_LOGIN element is met.
            login = Program.LoginSetting.LOGIN_VALID;

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // The schema location comes from settings; if that file is missing, a
                // FileNotFoundException reaches the handler below. Schema-reading problems go to
                // ValidationCallBack, which only prints them and leaves validationFlag untouched.
                XmlTextReader fileReader = new XmlTextReader(SettingsManager.Settings.GetString(ConfigProperties.ActionListSchemaURI));
                XmlSchema schema = XmlSchema.Read(fileReader, ValidationCallBack);
                fileReader.Close();
                settings.Schemas.Add(schema);
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                // Warnings are routed to ValidationEvent as well, so a validation warning fails
                // the parse just like an error.
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                // Input containing a DOCTYPE makes the reader throw an XmlException, which is
                // caught below and returns false.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                settings.ValidationEventHandler += ValidationEvent;
                StringReader sr = new StringReader(xml);
                // Validation happens while reading, so actions that appear earlier than an invalid
                // node are already appended before the call returns false.
                xmlValidator = XmlReader.Create(sr, settings);

                // Example: for FILE_DOWNLOAD containing FILE with text a.txt, the action element
                // sets currentNode to FILE_DOWNLOAD. The FILE element then sets parentNode to
                // FILE_DOWNLOAD and currentNode to FILE. The text sets Filename and restores
                // currentNode to FILE_DOWNLOAD, and the end element appends the action and clears
                // both strings.
                string currentNode = string.Empty;
                string parentNode = string.Empty;

                // Replaced by each new action element; the object is appended only at that
                // action's end element.
                Actions.Action actionAdded = null;

                while (xmlValidator.Read())
                {
                    switch (xmlValidator.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            if (xmlValidator.Name.Equals(FILEDOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                actionAdded = new ActionDownload();
                                actionAdded.Type = ActionList.ACTIONTYPE.FILE_DOWNLOAD;
                                currentNode = FILEDOWNLOAD;
                            }
                            else if (xmlValidator.Name.Equals(MEDIADOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                actionAdded = new ActionMedia();
                                actionAdded.Type = ActionList.ACTIONTYPE.MEDIA_DOWNLOAD;
                                currentNode = MEDIADOWNLOAD;
                            }
                            else if (xmlValidator.Name.Equals(UPDATEDOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                actionAdded = new ActionUpdate();
                                actionAdded.Type = ActionList.ACTIONTYPE.UPDATE_DOWNLOAD;
                                currentNode = UPDATEDOWNLOAD;
                            }
                            else if (xmlValidator.Name.Equals(FILEDELETE, StringComparison.CurrentCultureIgnoreCase))
                            {
                                actionAdded = new ActionDelete();
                                actionAdded.Type = ActionList.ACTIONTYPE.FILE_DELETE;
                                currentNode = FILEDELETE;
                            }
                            else if (xmlValidator.Name.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase))
                            {
                                actionAdded = new ActionSetConfig();
                                actionAdded.Type = ActionList.ACTIONTYPE.SYSTEM_CONFIG;
                                currentNode = SETCONFIG;
                            }
                            else if (xmlValidator.Name.Equals(EXPIREDLOGIN, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // No action object is made for login elements; the check after the
                                // switch ends the loop once this node is handled.
                                login = Program.LoginSetting.LOGIN_EXPIRED;
                                currentNode = EXPIREDLOGIN;
                            }
                            else if (xmlValidator.Name.Equals(INVALIDLOGIN, StringComparison.CurrentCultureIgnoreCase))
                            {
                                login = Program.LoginSetting.LOGIN_INVALID;
                                currentNode = INVALIDLOGIN;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(ACCESSURL)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD))))
                            {
                                // If this child has no text, no Text node follows and currentNode
                                // stays on the child name. All later siblings then fail their
                                // parent checks and are ignored until the action's end element.
                                parentNode = currentNode;
                                currentNode = ACCESSURL;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(RESPONSEURL)) && ((currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD)) || (currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(FILEDELETE)) || (currentNode.Equals(SETCONFIG))))
                            {
                                // RESPONSE_URL is accepted under all five action types and is set
                                // on the base Action, so it needs no cast.
                                parentNode = currentNode;
                                currentNode = RESPONSEURL;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(FILENAME)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD)) || (currentNode.Equals(FILEDELETE))))
                            {
                                parentNode = currentNode;
                                currentNode = FILENAME;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(LOCATION)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD)) || (currentNode.Equals(FILEDELETE))))
                            {
                                parentNode = currentNode;
                                currentNode = LOCATION;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(SIZE)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD))))
                            {
                                parentNode = currentNode;
                                currentNode = SIZE;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(CONVERSION)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD))))
                            {
                                parentNode = currentNode;
                                currentNode = CONVERSION;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(ENCRYPTION)) && (currentNode.Equals(MEDIADOWNLOAD)))
                            {
                                // ENCRYPTION is accepted only inside MEDIA_DOWNLOAD and
                                // ACTION_TIME only inside UPDATE_DOWNLOAD, matching the casts used
                                // when their text arrives.
                                parentNode = currentNode;
                                currentNode = ENCRYPTION;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(ACTIONTIME)) && (currentNode.Equals(UPDATEDOWNLOAD)))
                            {
                                parentNode = currentNode;
                                currentNode = ACTIONTIME;
                            }
                            else if ((xmlValidator.Name.Equals(KEY, StringComparison.CurrentCultureIgnoreCase)) && (currentNode.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase)))
                            {
                                // KEY, VALUE and DATA compare both the element name and
                                // currentNode case-insensitively, unlike the other child fields.
                                parentNode = currentNode;
                                currentNode = KEY;
                            }
                            else if ((xmlValidator.Name.Equals(VALUE, StringComparison.CurrentCultureIgnoreCase)) && (currentNode.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase)))
                            {
                                parentNode = currentNode;
                                currentNode = VALUE;
                            }
                            else if ((xmlValidator.Name.Equals(DATA, StringComparison.CurrentCultureIgnoreCase)) && (currentNode.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase)))
                            {
                                parentNode = currentNode;
                                currentNode = DATA;
                            }
                            else if ((xmlValidator.Name.ToUpper().Equals(MD5)) && ((currentNode.Equals(FILEDOWNLOAD)) || (currentNode.Equals(MEDIADOWNLOAD)) || (currentNode.Equals(UPDATEDOWNLOAD))))
                            {
                                parentNode = currentNode;
                                currentNode = MD5;
                            }
                            break;
                        // Only plain text nodes fill fields; CDATA sections are a different node
                        // type and fall outside this switch.
                        case XmlNodeType.Text:// The node is the text content of a node.
                            switch (currentNode)
                            {
                                // The cast needs the object made for the enclosing action to be an
                                // ActionDownload; otherwise the InvalidCastException reaches the
                                // general handler and the call returns false.
                                case ACCESSURL:
                                    ((ActionDownload)actionAdded).AccessUrl = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case RESPONSEURL:
                                    actionAdded.ResponseUrl = xmlValidator.Value;
                                    currentNode = parentNode;
                                    break;
                                case FILENAME:
                                    ((ActionFile)actionAdded).Filename = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                // Example: "C:/Program Files/App/data.bin" has "Program Files" at
                                // index 3. Adding 14 skips the 13 letters and the slash, leaving
                                // "App/data.bin", which is joined to the local program files
                                // folder with backslashes turned into forward slashes. Paths
                                // without "Program Files/" are stored as given.
                                case LOCATION:
                                    // swap the Program Files stuff for the machines local folder name if we need to download into this location
                                    if (xmlValidator.Value.Contains("Program Files/"))
                                    {
                                        ((ActionFile)actionAdded).FilePath = System.IO.Path.Combine(FileHelperMethods.ProgramFilesFolderName, xmlValidator.Value.Substring(xmlValidator.Value.IndexOf("Program Files") + 14)).Replace("\\", "/");
                                    }
                                    else
                                    {
                                         ((ActionFile)actionAdded).FilePath = xmlValidator.Value;
                                    }
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                // Convert.ToInt32 throws for non-numeric text or values outside
                                // the Int32 range, so the parse fails through the general handler.
                                case SIZE:
                                    ((ActionDownload)actionAdded).Size = Convert.ToInt32(xmlValidator.Value);
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case ACTIONTIME:
                                    ((ActionUpdate)actionAdded).ActionTime = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case ENCRYPTION:
                                    ((ActionMedia)actionAdded).Encryption = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case KEY:
                                    ((ActionSetConfig)actionAdded).KeyName = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case CONVERSION:
                                    ((ActionDownload)actionAdded).Conversion = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case VALUE:
                                    ((ActionSetConfig)actionAdded).ValueName = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case DATA:
                                    ((ActionSetConfig)actionAdded).ValueData = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                                case MD5:
                                    ((ActionDownload)actionAdded).MD5Checksum = xmlValidator.Value;
                                    currentNode = parentNode; // set the current node back to the parent, so this can have several fields
                                    break;
                            }
                            break;
                        // Only the end of an action element changes state here: it appends the
                        // current object and clears both node strings. End tags of child fields
                        // are ignored, because the text node has already restored currentNode.
                        case XmlNodeType.EndElement: //Display the end of the element.
                            if (xmlValidator.Name.ToUpper().Equals(FILEDOWNLOAD))
                            {
                                ActionList.myList.Add(actionAdded); 
                                parentNode = string.Empty;
                                currentNode = string.Empty;
                                break;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(MEDIADOWNLOAD))
                            {
                                ActionList.myList.Add(actionAdded);
                                parentNode = string.Empty;
                                currentNode = string.Empty;
                                break;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(UPDATEDOWNLOAD))
                            {
                                ActionList.myList.Add(actionAdded);
                                parentNode = string.Empty;
                                currentNode = string.Empty;
                                break;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(FILEDELETE))
                            {
                                ActionList.myList.Add(actionAdded);
                                parentNode = string.Empty;
                                currentNode = string.Empty;
                                break;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(SETCONFIG))
                            {
                                ActionList.myList.Add(actionAdded);
                                parentNode = string.Empty;
                                currentNode = string.Empty;
                                break;
                            }
                            // End elements of login, child or unknown elements leave the state
                            // unchanged.
                            break;
                        // These node types, and any not listed, such as CDATA or processing
                        // instructions, are skipped without changing state.
                        case XmlNodeType.Attribute:
                            break;
                        case XmlNodeType.Comment:
                            break;
                        case XmlNodeType.Whitespace:
                            break;
                        case XmlNodeType.SignificantWhitespace:
                            break;
                        case XmlNodeType.EndEntity:
                            break;
                        case XmlNodeType.XmlDeclaration:
                            break;
                    }

                    // A login result stops reading after the login element itself; later actions
                    // in the input are not read, and the method still closes the reader and
                    // returns true.
                    if (login != Program.LoginSetting.LOGIN_VALID)
                        break;

                    // The flag is checked after the node that raised the validation event has
                    // already gone through the switch, so that node's effect, such as setting a
                    // field or appending an action, has already happened.
                    if (!validationFlag)
                    {
                        xmlValidator.Close();
                        return false;
                    }
                }
 
                xmlValidator.Close();
                return true;
            }
            catch (FileNotFoundException ex)
            {
                // Usually raised when the schema file is missing; the log entry contains the whole
                // input XML string.
                LogManager.Log(LoggingLevel.LOG_ERROR, defaultMessage + ": NotFound Error : " + xml + "\n " + ex.Message);
                return false;
            }
            catch (XmlException ex)
            {
                // Raised for malformed input, a prohibited DTD, or a schema that cannot be parsed.
                LogManager.Log(LoggingLevel.LOG_ERROR, defaultMessage + ": Other Error: " + xml + "\n " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Catches the remaining failures, such as a wrong cast or a SIZE value that cannot
                // be converted, and turns them into a logged false result.
                LogManager.Log(LoggingLevel.LOG_ERROR, defaultMessage + ": General Error: " + xml + "\n " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Registered on the reader settings; because warnings are reported too, any event, error
        /// or warning, logs the message and makes ReadActionList return false after the current
        /// node.
        /// </summary>
        private void ValidationEvent(object sender, ValidationEventArgs e)
        {
            LogManager.Log(LoggingLevel.LOG_ERROR, "XML Validation Error: " + e.Message);
            validationFlag = false;
        }
   
        /// <summary>
        /// Used only while the schema itself is read; it writes to the console and neither logs nor
        /// changes validationFlag, so schema problems do not by themselves fail the parse.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
                Console.WriteLine("\tWarning: Matching schema not found.  No validation occurred." + args.Message);
            else
                Console.WriteLine("\tValidation error: " + args.Message);
        }
    }
}
