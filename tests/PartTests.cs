using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The helper jobs: time, sizes, matrices and exceptions.
public class PartTests
{
	[Fact]
	public void TimestampConvertsAndMalformedGivesMinValue()
	{
		// Only the 14-digit year-to-second form parses; any other form or null gives MinValue.
		Assert.Equal(new DateTime(2013, 6, 13, 10, 4, 42), TimeUtils.ConvertTimestampToDatetime("20130613100442"));
		Assert.Equal(DateTime.MinValue, TimeUtils.ConvertTimestampToDatetime("2013-06-13"));
		Assert.Equal(DateTime.MinValue, TimeUtils.ConvertTimestampToDatetime(null));
		// One day of 86400 s plus 1 s.
		Assert.Equal(86400 + 1, TimeUtils.SecondsSince2000From(new DateTime(2000, 1, 2, 0, 0, 1)));
		// Only whole days count: 23 hours into day 2 is still 1.
		Assert.Equal(1, TimeUtils.DaysSince2000From(new DateTime(2000, 1, 2, 23, 0, 0)));
	}

	[Fact]
	public void B2SDividesOnlyPastTenKibibytes()
	{
		// 10240 (10 KiB) stays in bytes; the switch is past that.
		Assert.Equal("10240B", LogUtil.B2S(10240));
		// 20000 / 1024 = 19.53, cut down to 19.
		Assert.Equal("19KiB", LogUtil.B2S(20000));
		// GiB is the largest unit, so 3 TiB shows as 3072GiB.
		Assert.Equal("3072GiB", LogUtil.B2S(3072L * 1024 * 1024 * 1024));
	}

	[Fact]
	public void MatrixInvertsMultipliesAndRefusesZeroDeterminant()
	{
		// The determinant is 2·1 − 1·1 = 1, so the inverse is [[1, -1], [-1, 2]].
		Matrix2x2 inverse = new Matrix2x2(2, 1, 1, 1).Inverse();
		Assert.Equal(new Vector2(1, -1), inverse.R1);
		Assert.Equal(new Vector2(-1, 2), inverse.R2);
		// (2·2 + 1·1, 1·2 + 1·1) = (5, 3).
		Assert.Equal(new Vector2(5, 3), new Matrix2x2(2, 1, 1, 1) * new Vector2(2, 1));
		Assert.Equal(new Vector2(4, 2), (2f * new Matrix2x2(2, 1, 1, 1)).R1);
		// The determinant is 1·4 − 2·2 = 0.
		Assert.Throws<InvalidOperationException>(() => new Matrix2x2(1, 2, 2, 4).Inverse());
	}

	[Fact]
	public void RsExceptionKeepsItsCode()
	{
		Assert.Equal("E42", new RsException("failed", "E42").Code);
		Assert.Null(new RsException("failed").Code);
		Assert.Equal("E7", new RsException("outer", new Exception("inner"), "E7").Code);
	}
}

// The XML reader's path rules, as the own code writes its paths.
public class XmlReaderTests
{
	[Fact]
	public void PathsReachTextNamesAttributesAndListsAndMissingGivesNull()
	{
		XMLMiniReader.XMLNode root = XMLMiniReader.XMLParser.Parse(
			"<LEVEL_DETAILS v=\"2\"><LEVEL_KEY>k1</LEVEL_KEY><WALL>a</WALL><WALL>b</WALL></LEVEL_DETAILS>");
		// Paths alternate tag name and index; `_text`, `_name` and `@attr` end them.
		Assert.Equal("k1", root.GetValue("LEVEL_DETAILS>0>LEVEL_KEY>0>_text"));
		Assert.Equal("LEVEL_DETAILS", root.GetValue("LEVEL_DETAILS>0>_name"));
		Assert.Equal("2", root.GetValue("LEVEL_DETAILS>0>@v"));
		XMLMiniReader.XMLNodeList walls = root.GetNodeList("LEVEL_DETAILS>0>WALL");
		Assert.Equal(2, walls.Count);
		Assert.Equal("b", walls[1].GetValue("_text"));
		// An index past the end, a non-numeric index, or a missing tag gives null, not an
		// exception.
		Assert.Null(root.GetValue("LEVEL_DETAILS>0>WALL>2>_text"));
		Assert.Null(root.GetNode("LEVEL_DETAILS>0>DOOR>0"));
		Assert.Null(root.GetValue("LEVEL_DETAILS>0>WALL>x>_text"));
		// Unbalanced markup makes Parse return null.
		Assert.Null(XMLMiniReader.XMLParser.Parse("<A><B></A>"));
	}
}
