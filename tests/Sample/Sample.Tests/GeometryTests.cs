/*
 * xUnit facts that check Square.Area and Geometry.Total against fixed expected values.
 */
using Sample.Lib;
using Xunit;

namespace Sample.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void SquareArea() => Assert.Equal(4.0, new Square(2).Area());

        [Fact]
        public void TotalOfTwoSquares() => Assert.Equal(9.0, Geometry.Total(new IShape[] { new Square(2), new Square(2) }));
    }
}
