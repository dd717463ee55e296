/*
 * Pins down how SimpleJSON parses, prints, edits and binary-serializes nodes, using small inline
 * documents.
 */
using System.IO;
using SimpleJSON;
using Xunit;

public class JsonTests
{
	[Fact]
	public void ParseReadsAnAdList()
	{
		JSONArray ads = JSON.Parse(" [ {\"id\": 7, \"skip\" : true, \"start\": null,\n\"video\": {\"title\": \"Say \\\"hi\\\"\\\\\\/\\b\\f\\n\\r\\t\\u00e9\", \"transcodes\": [{\"duration\": 15}, {}]}}, {\"skip\": false} ] ").AsArray;

		Assert.Equal(2, ads.Count);
		JSONNode ad = ads[0];
		Assert.Equal(7, ad["id"].AsInt);
		Assert.True(ad["skip"].AsBool);
		Assert.False(ads[1]["skip"].AsBool);
		// A JSON null reads back as the text null, not as an empty value.
		Assert.Equal("null", ad["start"].Value);
		Assert.Equal("Say \"hi\"\\/\b\f\n\r\t\u00e9", ad["video"]["title"].Value);
		Assert.Equal(15, ad["video"]["transcodes"].AsArray[0]["duration"].AsInt);
	}

	[Fact]
	public void BuiltObjectPrintsAndParsesBack()
	{
		JSONClass root = new JSONClass();
		root.Add("list", JSON.Parse("[\"x\", {\"y\": \"z\"}]"));
		root["name"] = "c\td";

		Assert.Equal("{\"list\":[\"x\", {\"y\":\"z\"}], \"name\":\"c\\td\"}", root.ToString());
		foreach (string text in new[] { root.ToString(), root.ToString("") })
		{
			JSONNode back = JSON.Parse(text);
			Assert.Equal("c\td", back["name"].Value);
			Assert.Equal("z", back["list"][1]["y"].Value);
		}
		Assert.Equal("\"\\u0001\"", new JSONData("\u0001").ToString());
	}

	[Fact]
	public void MissingKeyReadsEmptyAndWritesThrough()
	{
		JSONClass root = new JSONClass();
		// A missing key gives a placeholder that reads as empty, 0, false and a null array. It
		// stays out of root until something is written through it, even two levels down.
		JSONNode missing = root["a"];

		Assert.Equal("", missing.Value);
		Assert.Equal(0, missing.AsInt);
		Assert.False(missing.AsBool);
		Assert.Null(missing.AsArray);
		Assert.Equal("", missing["b"]["c"].Value);
		Assert.Equal("{}", root.ToString());

		missing["b"]["c"] = "1";
		missing["d"] = "2";
		Assert.Equal("{\"a\":{\"b\":{\"c\":\"1\"}, \"d\":\"2\"}}", root.ToString());
	}

	[Fact]
	public void RemoveTakesOutTheNode()
	{
		JSONNode root = JSON.Parse("{\"a\": 1, \"b\": 2, \"c\": 3, \"d\": 4}");
		JSONNode c = root["c"];

		Assert.Equal("1", root.Remove("a").Value);
		// Removing something that is already gone returns null. Remove(0) takes b, because a has
		// already been removed.
		Assert.Null(root.Remove("a"));
		Assert.Equal("2", root.Remove(0).Value);
		Assert.Same(c, root.Remove(c));
		Assert.Null(root.Remove(c));
		Assert.Equal("{\"d\":\"4\"}", root.ToString());
	}

	[Fact]
	public void SerializeWritesTagsAndValues()
	{
		MemoryStream stream = new MemoryStream();
		JSON.Parse("{\"a\": [\"x\"]}").Serialize(new BinaryWriter(stream));
		stream.Position = 0;
		BinaryReader reader = new BinaryReader(stream);

		// Each node starts with a tag byte. A class then writes its member count and each key
		// before its value, an array writes its count, and a value writes its string.
		Assert.Equal((byte)JSONBinaryTag.Class, reader.ReadByte());
		Assert.Equal(1, reader.ReadInt32());
		Assert.Equal("a", reader.ReadString());
		Assert.Equal((byte)JSONBinaryTag.Array, reader.ReadByte());
		Assert.Equal(1, reader.ReadInt32());
		Assert.Equal((byte)JSONBinaryTag.Value, reader.ReadByte());
		Assert.Equal("x", reader.ReadString());
		Assert.Equal(stream.Length, stream.Position);
	}
}
