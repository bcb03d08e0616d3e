using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace DalvoLor.Tests
{
    public class FontWorkspaceTests
    {
        private static Dictionary<string, object> Parse(string json) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);

        [Theory]
        [InlineData("fonts.apply", "{\"fontId\":\"font-01\"}")]
        [InlineData("categories.assign", "{\"fontId\":\"f1\",\"categoryIds\":[\"c1\",\"c2\"]}")]
        [InlineData("backups.manage", "{\"action\":\"download\",\"expectedAccountId\":\"acc\",\"id\":\"legacy\",\"name\":\"\",\"revision\":3}")]
        [InlineData("fonts.list", "{}")]
        public void ValidateAcceptsACommandWithItsFields(string method, string parameters)
        {
            FontWorkspaceRequest.Validate(method, Parse(parameters));
        }

        [Fact]
        public void ValidateRefusesAnUnknownMethod()
        {
            var error = Assert.Throws<InvalidDataException>(() =>
                FontWorkspaceRequest.Validate("settings.import", new Dictionary<string, object>()));
            Assert.Equal("不支持的字体操作。", error.Message);
        }

        [Theory]
        [InlineData("fonts.apply", "{}")]
        [InlineData("fonts.apply", "{\"fontId\":\"f1\",\"hostId\":\"h1\"}")]
        [InlineData("fonts.apply", "{\"fontId\":\"../f1\"}")]
        [InlineData("fonts.preview", "{\"fontId\":\"f1\",\"text\":\"Aa\",\"size\":300}")]
        [InlineData("fonts.import", "{\"paths\":[\"C:\\\\a.ttf\"]}")]
        [InlineData("backups.manage", "{\"action\":\"update\",\"expectedAccountId\":\"acc\",\"id\":\"x\",\"revision\":1}")]
        public void ValidateRefusesABadParameter(string method, string parameters)
        {
            Assert.Throws<InvalidDataException>(() => FontWorkspaceRequest.Validate(method, Parse(parameters)));
        }

        [Fact]
        public void MergeAllJoinsBothSidesAndKeepsEachSidesIds()
        {
            var local = Parse("{\"schemaVersion\":1,\"categories\":[{\"id\":\"a1\",\"name\":\"常用\"}],\"assignments\":{\"f1\":[\"a1\"]}}");
            var cloud = Parse("{\"schemaVersion\":1,\"categories\":[{\"id\":\"c1\",\"name\":\"常用\"},{\"id\":\"a1\",\"name\":\"标题\"}]," +
                "\"assignments\":{\"f1\":[\"c1\"],\"f2\":[\"a1\"]},\"preview\":{\"text\":\"云\",\"size\":40}}");

            FontSettingsSync.PreparedMerge merge = FontSettingsSync.MergeAll(local, new[] { cloud }, false);

            // The same name maps onto the local category; the cloud's "a1" collides with it and is
            // renamed, and its assignment follows the new id.
            var localResult = FontSettingsSnapshot.Validate(merge.LocalSettings);
            var categories = ((IEnumerable<object>)localResult["categories"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "a1" }, categories.Where(c => (string)c["name"] == "常用").Select(c => (string)c["id"]));
            string title = (string)categories.Single(c => (string)c["name"] == "标题")["id"];
            Assert.StartsWith("backup-", title);
            var assignments = (Dictionary<string, object>)localResult["assignments"];
            Assert.Equal(new[] { "a1" }, (string[])assignments["f1"]);
            Assert.Equal(new[] { title }, (string[])assignments["f2"]);
            Assert.Equal(40L, ((Dictionary<string, object>)localResult["preview"])["size"]);

            // The cloud side keeps its own ids: the local category adds nothing new to it.
            Assert.True(FontSettingsSync.HasSameSyncData(cloud, FontSettingsSnapshot.Parse(merge.CloudSettingsJson)));
            Assert.False(FontSettingsSync.HasSameSyncData(local, merge.LocalSettings));
        }
    }
}
