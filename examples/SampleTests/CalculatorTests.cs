/*
 * A sample test class whose methods are marked by attributes: setup and cleanup for the class and
 * for each test, around three tests. One test is meant to fail, and one passes only by throwing
 * the expected exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Styx.Testing;

namespace SampleTests
{
    /// <summary>
    /// The short example of Styx.Testing: run it with
    /// <c>mono TestingTool.exe /assembly:SampleTests.dll /output:Results.xml</c>.
    /// </summary>
    [TestClass]
    [Description("Arithmetic on a list of numbers")]
    public class CalculatorTests
    {
        private List<int> _numbers;

        [ClassInitialize]
        public void ClassInitialize()
        {
            Console.WriteLine("(class initialize)");
        }

        [TestInitialize]
        public void TestInitialize()
        {
            // Each test relies on the list holding exactly these three numbers.
            _numbers = new List<int> { 1, 2, 3 };
        }

        [TestMethod]
        [Description("The sum of 1, 2 and 3 is 6")]
        public void SumIsSix()
        {
            int sum = 0;
            _numbers.ForEach(n => sum += n);
            Assert.AreEqual(6, sum);
        }

        [TestMethod]
        [Description("Fails on purpose: the list holds three numbers")]
        public void CountIsFour()
        {
            // Count is 3, so this assertion fails with the given message, as the Description says.
            Assert.AreEqual(4, _numbers.Count, "The list should hold four numbers.");
        }

        [TestMethod]
        [ExpectedException(typeof(ArgumentOutOfRangeException))]
        public void IndexPastTheEndThrows()
        {
            // Index 3 is one past the last of three items, so the List indexer throws the
            // ArgumentOutOfRangeException that the attribute expects.
            Console.Write(_numbers[3]);
        }

        [TestCleanup]
        public void TestCleanup()
        {
            _numbers = null;
        }

        [ClassCleanup]
        public void ClassCleanup()
        {
            Console.WriteLine("(class cleanup)");
        }
    }
}
