/*
 * Keeps the application's port, MAC and wizard-skip settings in one shared instance. It stores
 * them in settings.xml, inside a Bratero folder under the user's local application data folder.
 * InitInstance must run before GetInstance, which throws until then. LoadSettings fills the
 * properties from the file when it exists. SaveSettings writes them back, either building a new
 * document or updating the elements already there, and both methods log any exception message to
 * debug output and rethrow it.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace TelvoTor
{
    public class AppConfig
    {
        private string _Port;
        private string _MAC;
        /// <summary>
        /// Stays false until LoadSettings reads a NoWiz value or a caller sets it.
        /// </summary>
        private bool _NoWizard = false;

        public string Port
        {
            set
            {
                _Port = value;
            }
            get
            {
                return _Port;
            }
        }

        public string MAC
        {
            set
            {
                _MAC = value;
            }
            get
            {
                return _MAC;
            }
        }

        public bool NoWizard
        {
            set
            {
                _NoWizard = value;
            }
            get
            {
                return _NoWizard;
            }
        }
        /// <summary>
        /// Being private, the constructor can only run through InitInstance, and it registers
        /// itself as the shared instance.
        /// </summary>
        private AppConfig()
        {
            _ClassInstance = this;
        }

        private static AppConfig _ClassInstance = null;
        /// <summary>
        /// Only the first call creates the instance, and later calls keep the existing one along
        /// with its settings.
        /// </summary>
        public static void InitInstance()
        {
            if (_ClassInstance == null)
                _ClassInstance = new AppConfig();
        }

        /// <summary>
        /// Throws instead of creating the instance lazily, so InitInstance has to run first.
        /// </summary>
        public static AppConfig GetInstance()
        {
            if (_ClassInstance != null)
                return _ClassInstance;
            else
            {
                throw new ApplicationException("AppConfig not initialized.");
            }
        }

        /// <summary>
        /// Returns without changing any property when the file or its root element is missing, so
        /// the values already held are kept.
        /// </summary>
        public void LoadSettings()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Bratero");
            string file = Path.Combine(folderPath, "settings.xml");
            try
            {
                if (!File.Exists(file))
					return;
				XmlDocument settingsDoc = new XmlDocument();
				settingsDoc.Load(file);
				XmlNode docEle = settingsDoc.DocumentElement;
				if(null == docEle)
					return;
				XmlElement portEle = docEle["Port"];
                XmlElement macEle = docEle["MAC"];
                XmlElement noWizEle = docEle["NoWiz"];
                // A missing Port or MAC element yields an empty string rather than null.
                Port = portEle != null ? portEle.InnerText : "";
                MAC = macEle != null ? macEle.InnerText : "";
                bool flag = false;
                // A missing element and text that bool.TryParse rejects both end as false, so
                // "True" gives true and "yes" gives false.
                if (!(noWizEle == null || bool.TryParse(noWizEle.InnerText, out flag)))
                    flag = false;
                NoWizard = noWizEle != null ? flag : false;
			}
			catch (Exception ex)
			{
				// The message is logged before rethrowing, so callers still see the load failure.
				Debug.WriteLine(ex.Message);
                throw ex;
			}
		}

		/// <summary>
		/// The Bratero folder is created first because XmlDocument.Save does not create missing
		/// directories.
		/// </summary>
		public void SaveSettings()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "Bratero");
            string file = Path.Combine(folderPath, "settings.xml");
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            XmlDocument settingsDoc = new XmlDocument();
            try
            {
                // With no file yet, a new document is written with a Settings root holding Port,
                // MAC and NoWiz, in that order.
                if (!File.Exists(file))
                {
                    XmlDeclaration declTag = settingsDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                    settingsDoc.AppendChild(declTag);
                    XmlElement settingEle = settingsDoc.CreateElement("Settings");
                    settingsDoc.AppendChild(settingEle);
                    XmlElement eleport = settingsDoc.CreateElement("Port");
                    eleport.InnerText = Port;
                    XmlElement emac = settingsDoc.CreateElement("MAC");
                    emac.InnerText = MAC;
                    XmlElement eNoWiz = settingsDoc.CreateElement("NoWiz");
                    // NoWizard.ToString() writes True or False, which bool.TryParse in
                    // LoadSettings reads back.
                    eNoWiz.InnerText = NoWizard.ToString();
                    settingEle.AppendChild(eleport);
                    settingEle.AppendChild(emac);
                    settingEle.AppendChild(eNoWiz);
                    settingsDoc.Save(file);
                    return;
                }
                settingsDoc = new XmlDocument();
                settingsDoc.Load(file);
                // Editing the existing file keeps any elements this class does not know about,
                // since each known element is overwritten if present or appended if missing.
                XmlElement docEle = settingsDoc["Settings"];

                if (null == docEle)
                {
                    docEle = settingsDoc.CreateElement("Settings");
                    settingsDoc.AppendChild(docEle);
                }
                XmlElement portEle = docEle["Port"];
                if (null != portEle)
                    portEle.InnerText = Port;
                else
                {
                    portEle = settingsDoc.CreateElement("Port");
                    portEle.InnerText = Port;
                    docEle.AppendChild(portEle);
                }

                XmlElement macEle = docEle["MAC"];
                if (null != macEle)
                    macEle.InnerText = MAC;
                else
                {
                    macEle = settingsDoc.CreateElement("MAC");
                    macEle.InnerText = MAC;
                    docEle.AppendChild(macEle);
                }

                XmlElement noWizEle = docEle["NoWiz"];
                if (null != noWizEle)
                    noWizEle.InnerText = NoWizard.ToString();
                else
                {
                    noWizEle = settingsDoc.CreateElement("NoWiz");
                    noWizEle.InnerText = NoWizard.ToString();
                    docEle.AppendChild(noWizEle);
                }
                // Save rewrites the whole file with the merged document.
                settingsDoc.Save(file);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                throw ex;
            }
        }
    }
}
