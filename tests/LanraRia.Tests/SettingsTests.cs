/*
 * Checks how Settings reads remote mod data, server data, local settings and the custom mod
 * settings template from XML files in the working folder, and how Save writes the local settings
 * back. Each test first writes the files it reads, then calls the static loader and inspects the
 * static property it fills. The two remote tests then move the file's write time into the past to
 * check that a stale file is refused.
 */
using System;
using System.IO;
using LanraRia.Data;
using Xunit;

namespace LanraRia.Tests
{
    // Settings holds static state and reads fixed file names in the working folder, so its tests stay in one class
    public class SettingsTests
    {
        [Fact]
        public void LoadRemoteModData_ReadsModDataYoungerThan24Hours()
        {
            // Two mirrors and two game servers with ids 1 and 7 let the asserts check list order
            // and that each id is taken from the attribute.
            File.WriteAllText(".\\mod_data.xml",
                "<mod_data><launcher_no>109</launcher_no>" +
                "<basemod_DL_locations>" +
                "<basemod_location><name>Mirror A</name><url>http://a.example/basemod.7z</url></basemod_location>" +
                "<basemod_location><name>Mirror B</name><url>http://b.example/basemod.7z</url></basemod_location>" +
                "</basemod_DL_locations>" +
                "<basemod_no>12</basemod_no><basemod_md5>0123456789ABCDEF0123456789ABCDEF</basemod_md5>" +
                "<gameservers>" +
                "<server id=\"1\"><name>Main</name><autoupdateURL>http://main.example/server_data.xml</autoupdateURL></server>" +
                "<server id=\"7\"><name>Test</name><autoupdateURL>http://test.example/server_data.xml</autoupdateURL></server>" +
                "</gameservers></mod_data>");

            // The file was just written, so its age is well inside the limit and the load must
            // succeed.
            Assert.True(Settings.LoadRemoteModData());
            RemoteModSettings data = Settings.RemoteModSettings;
            Assert.Equal(109, data.RemoteLauncherBuildNo);
            Assert.Equal(12, data.RemoteModBuildNo);
            Assert.Equal("0123456789ABCDEF0123456789ABCDEF", data.ModMD5Hash);
            // BasemodDlLocations is a List, so ConvertAll maps it to the names in document order.
            Assert.Equal(new[] { "Mirror A", "Mirror B" }, data.BasemodDlLocations.ConvertAll(l => l.Name));
            Assert.Equal("http://b.example/basemod.7z", data.BasemodDlLocations[1].Url);
            Assert.Equal(new[] { 1, 7 }, data.GameServers.ConvertAll(s => s.Id));
            Assert.Equal("http://test.example/server_data.xml", data.GameServers[1].AutoupdateUrl);

            // Moving the write time 25 hours back makes the same content count as too old, so the
            // load now returns false.
            File.SetLastWriteTime(".\\mod_data.xml", DateTime.Now.AddHours(-25));
            Assert.False(Settings.LoadRemoteModData());
        }

        [Fact]
        public void LoadRemoteServermodData_ReadsServerDataYoungerThan6Hours()
        {
            // The first connection carries main="true" and the second has no main attribute, which
            // must read as false.
            File.WriteAllText(".\\server_data.xml",
                "<server_data><servermod_url>http://main.example/servermods/</servermod_url>" +
                "<connection_data>" +
                "<connection main=\"true\"><ip>127.0.0.1</ip><port>2302</port></connection>" +
                "<connection><ip>localhost</ip><port>2303</port></connection>" +
                "</connection_data>" +
                "<servermod_no>4</servermod_no></server_data>");

            Assert.True(Settings.LoadRemoteServermodData());
            RemoteServermodSettings data = Settings.RemoteServermodSettings;
            Assert.Equal(4, data.RemoteServermodBuildNo);
            Assert.Equal("http://main.example/servermods/", data.ServermodUrl);
            Assert.Equal(2, data.ConnectionData.Count);
            Assert.True(data.ConnectionData[0].MainConnection);
            Assert.Equal(2302, data.ConnectionData[0].Port);
            Assert.False(data.ConnectionData[1].MainConnection);
            Assert.Equal("localhost", data.ConnectionData[1].Ip);

            // Seven hours back is already enough for the server data to be refused.
            File.SetLastWriteTime(".\\server_data.xml", DateTime.Now.AddHours(-7));
            Assert.False(Settings.LoadRemoteServermodData());
        }

        [Fact]
        public void LoadLocalData_ReadsLocalSettingsAndSaveWritesThemBack()
        {
            // The file holds the build numbers, the chosen server id 7, launcher options and game
            // options that the asserts below read back.
            File.WriteAllText(".\\local_mod_data.xml",
                "<local_mod_data><basemod_no>12</basemod_no><servermod_no>3</servermod_no><server_id>7</server_id>" +
                "<installed_mod_build>11</installed_mod_build><installed_servermod_build>2</installed_servermod_build>" +
                "<launcher_settings><download_resumable_only>false</download_resumable_only><download_random_server>true</download_random_server>" +
                "<auto_connect_chat>false</auto_connect_chat><debug_level>2</debug_level><transparency>0.25</transparency></launcher_settings>" +
                "<game_settings><windowed>true</windowed><resolution>1280x720</resolution></game_settings></local_mod_data>");

            // LoadLocalData returns nothing, so only the properties it fills are checked.
            Settings.LoadLocalData();
            LocalModSettings local = Settings.LocalModSettings;
            Assert.Equal(12, local.ModBuildNo);
            Assert.Equal(3, local.ServermodBuildNo);
            Assert.Equal(7, local.GameserverID);
            Assert.Equal(11, local.InstalledModBuild);
            Assert.Equal(2, local.InstalledServermodBuild);
            Assert.False(local.LauncherSettings.DownloadResumeableOnly);
            Assert.True(local.LauncherSettings.DownloadRandomServer);
            Assert.False(local.LauncherSettings.AutoConnectChat);
            Assert.Equal(2, local.LauncherSettings.DebugLevel);
            Assert.Equal(0.25, local.LauncherSettings.Transparency);
            Assert.True(local.GameSettings.Windowed);
            Assert.Equal("1280x720", local.GameSettings.Resolution);

            // These changes go to the object held by Settings.LocalModSettings, and the read-back
            // below only matches if Save writes that same object to .\local_mod_data.xml.
            local.InstalledModBuild = 12;
            local.LauncherSettings.DownloadResumeableOnly = true;
            local.GameSettings.Resolution = "ingame";
            Settings.Save();

            // Reading the file with Serializer directly checks what is on disk: changed fields
            // hold their new values, and untouched ones such as ServermodBuildNo 3 and
            // Transparency 0.25 survive the round trip.
            LocalModSettings saved = (LocalModSettings)Serializer.Load(".\\local_mod_data.xml", typeof(LocalModSettings));
            Assert.Equal(12, saved.InstalledModBuild);
            Assert.Equal(3, saved.ServermodBuildNo);
            Assert.True(saved.LauncherSettings.DownloadResumeableOnly);
            Assert.Equal(0.25, saved.LauncherSettings.Transparency);
            Assert.Equal("ingame", saved.GameSettings.Resolution);

            // The local gameserver 7 is not in the remote list, so there is no server data to download
            File.WriteAllText(".\\mod_data.xml",
                "<mod_data><gameservers><server id=\"1\"><name>Main</name></server></gameservers></mod_data>");
            // This mod data lacks the launcher number, mirrors and build data, yet the load still
            // returns true, so missing elements do not make it fail.
            Assert.True(Settings.LoadRemoteModData());
            // DownloadServermodData reports the missing match by returning false rather than by
            // throwing.
            Assert.False(SetupTools.DownloadServermodData());
        }

        [Fact]
        public void LoadCustomModSettingsTemplate_ReadsModSettingsOrNothing()
        {
            // The template is read from a game subfolder of the working folder, which must exist
            // before the file can be written.
            Directory.CreateDirectory(".\\game\\");
            File.WriteAllText(".\\game\\mod_settings.xml",
                "<mod_settings><layout_definition_main><row>2</row><row>1</row></layout_definition_main>" +
                "<main>" +
                "<option type=\"checkbox\"><name>Show HUD</name><ini_file>.\\game\\exe\\hud.ini</ini_file><ini_section>HUD</ini_section>" +
                "<ini_key>show</ini_key><defaultvalue>1</defaultvalue>" +
                "<child_options><option type=\"text\" max_length=\"10\"><name>Callsign</name></option></child_options></option>" +
                "<option type=\"slider\" min=\"0.5\" max=\"2\" inc=\"0.25\" decimals=\"2\"><name>Zoom</name></option>" +
                "<option type=\"selection\" editable=\"true\" width=\"120\"><name>Detail</name>" +
                "<selection_items><sel_item display=\"Low\">0</sel_item><sel_item display=\"High\">1</sel_item></selection_items></option>" +
                "</main>" +
                "<layout_definition_adv><row>1</row></layout_definition_adv>" +
                "<advanced><option type=\"checkbox\"><name>Debug</name><on_value>yes</on_value><off_value>no</off_value></option></advanced>" +
                "</mod_settings>");

            Settings.LoadCustomModSettingsTemplate();
            ModSettings mod = Settings.CustomModSettings;
            // Each row element becomes one layout row whose ItemCount is its number, kept in
            // document order.
            Assert.Equal(new[] { 2, 1 }, mod.LayoutDefinitionMain.ConvertAll(r => r.ItemCount));
            // The text option nested under child_options is not counted, so MainOptions holds only
            // the three direct children of main.
            Assert.Equal(3, mod.MainOptions.Count);

            ModOption checkbox = mod.MainOptions[0];
            Assert.Equal("checkbox", checkbox.Type);
            Assert.Equal(".\\game\\exe\\hud.ini", checkbox.IniFile);
            Assert.Equal("show", checkbox.IniKey);
            // The checkbox has no on_value element, and OnValue is expected to equal its
            // defaultvalue of "1", while the Debug option below sets on_value directly.
            Assert.Equal("1", checkbox.OnValue);
            Assert.Equal("text", checkbox.ChildOptions[0].Type);
            // The max_length attribute of the child option is parsed to the number 10.
            Assert.Equal(10, checkbox.ChildOptions[0].MaxLength);

            ModOption slider = mod.MainOptions[1];
            // The min, max, inc and decimals attributes become numbers, with inc read into
            // Increment.
            Assert.Equal(0.5, slider.Min);
            Assert.Equal(2, slider.Max);
            Assert.Equal(0.25, slider.Increment);
            Assert.Equal(2, slider.Decimals);

            ModOption selection = mod.MainOptions[2];
            Assert.True(selection.Editable);
            Assert.Equal(120, selection.Width);
            // For a sel_item, the display attribute gives DisplayValue and the element text gives
            // Value.
            Assert.Equal("High", selection.SelectionItems[1].DisplayValue);
            Assert.Equal("1", selection.SelectionItems[1].Value);

            // Assert.Single fails unless exactly one advanced option was read, and it returns that
            // option.
            Assert.Equal("Debug", Assert.Single(mod.AdvOptions).Name);
            Assert.Equal("yes", mod.AdvOptions[0].OnValue);

            File.Delete(".\\game\\mod_settings.xml");
            // With the file gone, reloading sets CustomModSettings to null instead of keeping the
            // template read above.
            Settings.LoadCustomModSettingsTemplate();
            Assert.Null(Settings.CustomModSettings);
        }
    }
}
