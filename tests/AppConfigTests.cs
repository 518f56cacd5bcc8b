/*
 * Checks that the settings singleton writes its port, MAC and wizard flag to an XML file and reads
 * them back, and that a later save keeps elements it does not write itself. The data-home variable
 * points the settings path into a temporary folder, so the file is created fresh and deleted when
 * the test ends.
 */
using System;
using System.IO;
using System.Xml;
using TelvoTor;
using Xunit;

namespace Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void SaveAndLoadRoundTripKeepsUnknownElements()
        {
            using (TempFolder home = new TempFolder())
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.Path);
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratero", "settings.xml");
                // Stops the test before the singleton is set up if the settings path does not fall
                // inside the temporary folder.
                Assert.StartsWith(home.Path, file);
                AppConfig.InitInstance();
                AppConfig config = AppConfig.GetInstance();
                config.Port = "com7";
                config.MAC = "00:1A:2B:3C:4D:5E";
                config.NoWizard = true;
                config.SaveSettings();

                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                // Adds an element the class never writes. The second save below must carry it over
                // rather than drop it.
                doc.DocumentElement.AppendChild(doc.CreateElement("Extra")).InnerText = "kept";
                doc.Save(file);

                config.Port = "127.0.0.1";
                config.SaveSettings();
                // Clearing the fields first proves that the values asserted below come from the
                // file and not from memory.
                config.Port = config.MAC = null;
                config.NoWizard = false;
                config.LoadSettings();

                Assert.Equal("127.0.0.1", config.Port);
                Assert.Equal("00:1A:2B:3C:4D:5E", config.MAC);
                Assert.True(config.NoWizard);
                doc.Load(file);
                Assert.Equal("kept", doc.DocumentElement["Extra"].InnerText);
            }
        }
    }
}
