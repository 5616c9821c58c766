/*
 * Turns a value held as object into a GH_IO GH_Item by testing its runtime type against a fixed
 * list of types and calling the GH_Item constructor for that type. Two overloads share the same
 * list, one of them also passing an index. A value of any other type, including null, ends in an
 * ArgumentException.
 */
using GH_IO.Types;
using System;
using System.Drawing;

namespace DefinitionLibrary.Document
{
    public static class GH_ItemFactory
    {
        /// <summary>
        /// The cast in each branch is what makes the compiler pick the GH_Item constructor for that
        /// type.
        /// </summary>
        public static GH_Item CreateGHItem(string item_name, object item_data)
        {
            // Boxed numbers match only their exact type: a boxed short or uint matches no branch
            // and throws, and an int is never passed on as a long or a double.
            if (item_data is bool)
            {
                return new GH_Item(item_name, (bool)item_data);
            }
            else if (item_data is byte)
            {
                return new GH_Item(item_name, (byte)item_data);
            }
            else if (item_data is int)
            {
                return new GH_Item(item_name, (int)item_data);
            }
            else if (item_data is long)
            {
                return new GH_Item(item_name, (long)item_data);
            }
            else if (item_data is float)
            {
                // Float and double are kept apart, so 1.5f becomes a float item and 1.5 a double
                // item.
                return new GH_Item(item_name, (float)item_data);
            }
            else if (item_data is double)
            {
                return new GH_Item(item_name, (double)item_data);
            }
            else if (item_data is decimal)
            {
                return new GH_Item(item_name, (decimal)item_data);
            }
            else if (item_data is DateTime)
            {
                return new GH_Item(item_name, (DateTime)item_data);
            }
            else if (item_data is Guid)
            {
                return new GH_Item(item_name, (Guid)item_data);
            }
            else if (item_data is string)
            {
                // A null string fails the is test like any null value, so it reaches the exception
                // rather than this branch.
                return new GH_Item(item_name, (string)item_data);
            }
            else if (item_data is byte[])
            {
                // Only byte and double arrays are accepted; an int[] or a float[] throws.
                return new GH_Item(item_name, (byte[])item_data);
            }
            else if (item_data is double[])
            {
                return new GH_Item(item_name, (double[])item_data);
            }
            else if (item_data is Point)
            {
                // The System.Drawing structs each get their own branch: Point and PointF are
                // separate, as are Size and SizeF and Rectangle and RectangleF.
                return new GH_Item(item_name, (Point)item_data);
            }
            else if (item_data is PointF)
            {
                return new GH_Item(item_name, (PointF)item_data);
            }
            else if (item_data is Size)
            {
                return new GH_Item(item_name, (Size)item_data);
            }
            else if (item_data is SizeF)
            {
                return new GH_Item(item_name, (SizeF)item_data);
            }
            else if (item_data is Rectangle)
            {
                return new GH_Item(item_name, (Rectangle)item_data);
            }
            else if (item_data is RectangleF)
            {
                return new GH_Item(item_name, (RectangleF)item_data);
            }
            else if (item_data is Color)
            {
                return new GH_Item(item_name, (Color)item_data);
            }
            else if (item_data is Bitmap)
            {
                // Only Bitmap is matched; any other Image subclass throws.
                return new GH_Item(item_name, (Bitmap)item_data);
            }
            else if (item_data is GH_Point2D)
            {
                // The remaining branches cover GH_IO's own value types.
                return new GH_Item(item_name, (GH_Point2D)item_data);
            }
            else if (item_data is GH_Point3D)
            {
                return new GH_Item(item_name, (GH_Point3D)item_data);
            }
            else if (item_data is GH_Point4D)
            {
                return new GH_Item(item_name, (GH_Point4D)item_data);
            }
            else if (item_data is GH_Interval1D)
            {
                return new GH_Item(item_name, (GH_Interval1D)item_data);
            }
            else if (item_data is GH_Interval2D)
            {
                return new GH_Item(item_name, (GH_Interval2D)item_data);
            }
            else if (item_data is GH_Line)
            {
                return new GH_Item(item_name, (GH_Line)item_data);
            }
            else if (item_data is GH_BoundingBox)
            {
                return new GH_Item(item_name, (GH_BoundingBox)item_data);
            }
            else if (item_data is GH_Plane)
            {
                return new GH_Item(item_name, (GH_Plane)item_data);
            }
            else if (item_data is GH_Version)
            {
                return new GH_Item(item_name, (GH_Version)item_data);
            }
            else
            {
                // The message does not name the rejected type.
                throw new ArgumentException("Unsupported type");
            }
        }

        /// <summary>
        /// Same type list as the two-argument overload, with item_index passed to every constructor
        /// after the name.
        /// </summary>
        public static GH_Item CreateGHItem(string item_name, int item_index, object item_data)
        {
            // The tests run in the same order as in the overload above, so a type added to one
            // list must be added to the other to keep the two consistent.
            if (item_data is bool)
            {
                return new GH_Item(item_name, item_index, (bool)item_data);
            }
            else if (item_data is byte)
            {
                return new GH_Item(item_name, item_index, (byte)item_data);
            }
            else if (item_data is int)
            {
                return new GH_Item(item_name, item_index, (int)item_data);
            }
            else if (item_data is long)
            {
                return new GH_Item(item_name, item_index, (long)item_data);
            }
            else if (item_data is float)
            {
                return new GH_Item(item_name, item_index, (float)item_data);
            }
            else if (item_data is double)
            {
                return new GH_Item(item_name, item_index, (double)item_data);
            }
            else if (item_data is decimal)
            {
                return new GH_Item(item_name, item_index, (decimal)item_data);
            }
            else if (item_data is DateTime)
            {
                return new GH_Item(item_name, item_index, (DateTime)item_data);
            }
            else if (item_data is Guid)
            {
                return new GH_Item(item_name, item_index, (Guid)item_data);
            }
            else if (item_data is string)
            {
                return new GH_Item(item_name, item_index, (string)item_data);
            }
            else if (item_data is byte[])
            {
                // As above, byte[] and double[] are the only array types accepted here.
                return new GH_Item(item_name, item_index, (byte[])item_data);
            }
            else if (item_data is double[])
            {
                return new GH_Item(item_name, item_index, (double[])item_data);
            }
            else if (item_data is Point)
            {
                return new GH_Item(item_name, item_index, (Point)item_data);
            }
            else if (item_data is PointF)
            {
                return new GH_Item(item_name, item_index, (PointF)item_data);
            }
            else if (item_data is Size)
            {
                return new GH_Item(item_name, item_index, (Size)item_data);
            }
            else if (item_data is SizeF)
            {
                return new GH_Item(item_name, item_index, (SizeF)item_data);
            }
            else if (item_data is Rectangle)
            {
                return new GH_Item(item_name, item_index, (Rectangle)item_data);
            }
            else if (item_data is RectangleF)
            {
                return new GH_Item(item_name, item_index, (RectangleF)item_data);
            }
            else if (item_data is Color)
            {
                return new GH_Item(item_name, item_index, (Color)item_data);
            }
            else if (item_data is Bitmap)
            {
                return new GH_Item(item_name, item_index, (Bitmap)item_data);
            }
            else if (item_data is GH_Point2D)
            {
                return new GH_Item(item_name, item_index, (GH_Point2D)item_data);
            }
            else if (item_data is GH_Point3D)
            {
                return new GH_Item(item_name, item_index, (GH_Point3D)item_data);
            }
            else if (item_data is GH_Point4D)
            {
                return new GH_Item(item_name, item_index, (GH_Point4D)item_data);
            }
            else if (item_data is GH_Interval1D)
            {
                return new GH_Item(item_name, item_index, (GH_Interval1D)item_data);
            }
            else if (item_data is GH_Interval2D)
            {
                return new GH_Item(item_name, item_index, (GH_Interval2D)item_data);
            }
            else if (item_data is GH_Line)
            {
                return new GH_Item(item_name, item_index, (GH_Line)item_data);
            }
            else if (item_data is GH_BoundingBox)
            {
                return new GH_Item(item_name, item_index, (GH_BoundingBox)item_data);
            }
            else if (item_data is GH_Plane)
            {
                return new GH_Item(item_name, item_index, (GH_Plane)item_data);
            }
            else if (item_data is GH_Version)
            {
                // GH_Version is the last accepted type before the exception.
                return new GH_Item(item_name, item_index, (GH_Version)item_data);
            }
            else
            {
                // Null and unlisted types end here, as in the overload above.
                throw new ArgumentException("Unsupported type");
            }
        }


    }
}
