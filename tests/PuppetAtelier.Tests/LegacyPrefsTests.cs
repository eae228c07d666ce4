/*
 * Checks that the Linux startup step copies an earlier prefs file into PlayerPrefs, and does so
 * only once. XDG_CONFIG_HOME is pointed at a fresh temporary folder. An XML prefs file is written
 * where LegacyPrefs.LinuxPrefs places it, and one key is set beforehand. The private Startup is
 * then called through reflection, and the test checks which keys arrived.
 */
using System;
using System.IO;
using System.Reflection;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// Moves persistentDataPath through XDG_CONFIG_HOME, so it runs apart from other tests of the engine's state.
[Collection("Engine")]
public class LegacyPrefsTests
{
    /// <summary>
    /// Startup is non-public and static, so it is reached by reflection. If it is renamed,
    /// GetMethod returns null and the Invoke call throws NullReferenceException.
    /// </summary>
    static void Startup() => typeof(LegacyPrefs).GetMethod("Startup", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

    [Fact]
    public void LinuxStartCopiesTheEarlierPrefsFileOnce()
    {
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var config = Path.Combine(Path.GetTempPath(), "atelier-prefs-" + Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            PlayerLoop.Reset();
            var earlier = LegacyPrefs.LinuxPrefs(Application.persistentDataPath, "Calterix");
            Directory.CreateDirectory(Path.GetDirectoryName(earlier));
            // The palette string is stored Base64-encoded, so its accented letters, ampersand and
            // angle brackets need no XML escaping; the test expects them decoded. The screen-width
            // key is expected to be left out of the copy.
            File.WriteAllText(earlier,
                "<unity_prefs version_major=\"1\" version_minor=\"1\">\n" +
                "<pref name=\"textSize\" type=\"int\">125</pref>\n" +
                "<pref name=\"music\" type=\"float\">0.25</pref>\n" +
                "<pref name=\"palette\" type=\"string\">" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Ünïcode & <tags>")) + "</pref>\n" +
                "<pref name=\"sound\" type=\"int\">0</pref>\n" +
                "<pref name=\"Screenmanager Resolution Width\" type=\"int\">640</pref>\n" +
                "</unity_prefs>\n");
            PlayerPrefs.SetInt("sound", 1);
            Startup();
            Assert.Equal(125, PlayerPrefs.GetInt("textSize"));
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("music"));
            Assert.Equal("Ünïcode & <tags>", PlayerPrefs.GetString("palette"));
            Assert.Equal(1, PlayerPrefs.GetInt("sound"));// a key this build set wins
            Assert.False(PlayerPrefs.HasKey("Screenmanager Resolution Width"));
            // DoneKey set to 1 records that the copy ran; the second Startup below depends on it
            // to skip the file.
            Assert.Equal(1, PlayerPrefs.GetInt(LegacyPrefs.DoneKey));

            // Once: after a restart, the earlier file is not read again.
            PlayerPrefs.DeleteKey("textSize");
            // Save keeps the deletion and DoneKey across the simulated restart, so textSize stays
            // absent only if the earlier file is not read again.
            PlayerPrefs.Save();
            PlayerLoop.Reset();
            Startup();
            Assert.False(PlayerPrefs.HasKey("textSize"));
        }
        finally
        {
            // Runs even when an assertion fails: it restores the variable and removes the
            // temporary tree, so later Engine tests see the real config location.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            PlayerLoop.Reset();
            Directory.Delete(config, true);
        }
    }
}
