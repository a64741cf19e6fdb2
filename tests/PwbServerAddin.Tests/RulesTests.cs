/*
 * Tests two helpers of PwbServerAddin.Base without a database: class path splitting and a 4 by 4
 * matrix read from text.
 */
using System;
using PwbServerAddin.Base;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ClassPathsSplitIntoMainAndSubClass()
        {
            PdmNodeUtil Util = new PdmNodeUtil();
            // The first segment is the main class and the rest the sub class. Without a slash, the
            // whole name is the main class.
            Assert.Equal("Part", Util.GetPdmMainClass("/Part/Assembly"));
            Assert.Equal("Assembly", Util.GetPdmSubClass("/Part/Assembly"));
            Assert.Equal("Mechanical/Drawing", Util.GetPdmSubClass("/CAD/Mechanical/Drawing"));
            Assert.Equal("Part BOM", Util.GetPdmMainClass("Part BOM"));
            Assert.Equal("", Util.GetPdmSubClass("Part BOM"));
        }

        [Fact]
        public void MatrixReadsAndWritesSixteenValues()
        {
            Matrix Trafo = new Matrix(4, 4);
            string Text = "1 0 0 0 0 1 0 0 0 0 1 0 10 20 30 1";
            Trafo.ReadFromString(Text);
            // The fourteenth value, 20, is read at [3, 1], as row-major order from zero gives.
            Assert.Equal("20", Trafo[3, 1]);
            Assert.Equal(Text, Trafo.WriteToString());
            Assert.Throws<ArgumentException>(() => Trafo.ReadFromString("1 0 0"));
        }
    }
}
