/*
 * Gives shapes an area through IShape and a label through Shape.Describe, which Square overrides
 * and Circle inherits; Geometry.Total adds up the areas of any IShape array.
 */
namespace Sample.Lib
{
    /// <summary>Something with an area.</summary>
    public interface IShape
    {
        double Area();
    }

    public class Shape
    {
        /// <summary>Names the shape for a reader.</summary>
        public virtual string Describe() => "a shape";
    }

    public sealed class Square : Shape, IShape
    {
        public Square(double side) { Side = side; }
        public double Side { get; }
        /// <summary>
        /// Multiplies the side by itself, so a side of 2 gives 4, and a side of -2 also gives 4.
        /// </summary>
        public double Area() => Side * Side;
        public override string Describe() => "a square";
    }

    public sealed class Circle : Shape, IShape
    {
        public Circle(double radius) { Radius = radius; }
        public double Radius { get; }
        public double Area()
        {
            int unused;
            return 3.14159 * Radius * Radius;
        }
    }

    public static class Geometry
    {
        /// <summary>
        /// Starts from zero, so an empty array totals 0; a null array, or a null element, throws.
        /// </summary>
        public static double Total(IShape[] shapes)
        {
            double total = 0;
            foreach (IShape shape in shapes)
            {
                total += shape.Area();
            }
            return total;
        }
    }
}
