/*
 * Checks DataCollector's typed getters and setters against the save file. xUnit builds a new
 * instance for each test, but Get returns the shared collector, so the constructor deletes the
 * save file and loads content so that each test starts with no stored keys.
 */
using System;
using System.IO;
using TalmeLix;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        private readonly DataCollector data = DataCollector.Get();

        public SettingsTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.Delete(TestGame.SaveFile);
            data.LoadContent();
        }

        [Fact]
        public void DefaultingGettersStoreTheDefaultForSaveButPlainGettersStoreNothing()
        {
            // For keys never set, the plain getters give 0, false, "" and 0, while the defaulting
            // getters give the default they are passed.
            Assert.Equal(0, data.GetInt("PlainInt"));
            Assert.False(data.GetBool("PlainBool"));
            Assert.Equal("", data.GetString("PlainString"));
            Assert.Equal(0f, data.GetFloat("PlainFloat"));
            Assert.Equal(7, data.GetInt("Int", 7));
            Assert.True(data.GetBool("Bool", true));
            Assert.Equal("seven", data.GetString("String", "seven"));
            Assert.Equal(7.5f, data.GetFloat("Float", 7.5f));

            // After a save and a reload, the defaulting getters' values are stored, and the plain
            // keys still fall back to whatever default is passed.
            data.SaveData();
            data.LoadContent();

            Assert.Equal(7, data.GetInt("Int"));
            Assert.True(data.GetBool("Bool"));
            Assert.Equal("seven", data.GetString("String"));
            Assert.Equal(7.5f, data.GetFloat("Float"));
            Assert.Equal(-1, data.GetInt("PlainInt", -1));
            Assert.True(data.GetBool("PlainBool", true));
            Assert.Equal("x", data.GetString("PlainString", "x"));
            Assert.Equal(-1f, data.GetFloat("PlainFloat", -1f));
        }

        [Fact]
        public void SaveDataAndLoadDataRoundTripAllFourTypes()
        {
            // The long first save means the shorter later save must replace the whole file for the
            // load below to succeed.
            data.SetValue("Name", new string('x', 500));
            Assert.True(data.SaveData());

            data.SetValue("Players", 6);
            data.SetValue("SoundEnabled", true);
            // Angle brackets, an ampersand and quotes must survive the save file.
            data.SetValue("Name", "Kart <1> & \"2\"");
            data.SetValue("AccelRate", 15.25f);
            Assert.True(data.SaveData());
            // Changing the values after the save shows that LoadData puts back the saved ones.
            data.SetValue("Players", 1);
            data.SetValue("SoundEnabled", false);
            data.SetValue("Name", "changed");
            data.SetValue("AccelRate", 1f);

            Assert.True(data.LoadData());
            Assert.Equal(6, data.GetInt("Players"));
            Assert.True(data.GetBool("SoundEnabled"));
            Assert.Equal("Kart <1> & \"2\"", data.GetString("Name"));
            Assert.Equal(15.25f, data.GetFloat("AccelRate"));
        }

        [Fact]
        public void ResetDataDeletesSaveFileAndEmptiesData()
        {
            data.SetValue("Players", 6);
            data.SetValue("SoundEnabled", true);
            data.SetValue("Name", "Kart");
            data.SetValue("AccelRate", 15f);
            data.SaveData();

            // Reset removes the file as well as the values, so the getters return the plain
            // defaults.
            data.ResetData();

            Assert.False(File.Exists(TestGame.SaveFile));
            Assert.Equal(0, data.GetInt("Players"));
            Assert.False(data.GetBool("SoundEnabled"));
            Assert.Equal("", data.GetString("Name"));
            Assert.Equal(0f, data.GetFloat("AccelRate"));
        }

        [Fact]
        public void IncrementAddsOneAndLeavesMissingKeyMissing()
        {
            data.SetValue("Laps", 4);

            data.Increment("Laps");
            // Increment on a key never set leaves it unset, as the -1 default read back shows.
            data.Increment("Missing");

            Assert.Equal(5, data.GetInt("Laps"));
            Assert.Equal(-1, data.GetInt("Missing", -1));
        }
    }
}
