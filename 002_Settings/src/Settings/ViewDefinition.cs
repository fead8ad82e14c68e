/*
 * Named view made of columns; each column carries a caption, order, width, data type, read-only
 * and visible flags, and field mappings.
 */
using System.Collections.Generic;

namespace PolarisApi
{
    public class ViewDefinition
    {
        public string Name;
        public List<Column> Columns = new List<Column>();

        public class Column
        {
            public string Name;
            public string Caption;
            public int Order;
            public int Width;
            public string DataType;
            public bool ReadOnly;
            public bool Visible;

            public List<FieldMap> Mapping = new List<FieldMap>();

            /// <summary>
            /// Pairs an Originator value with a column name; a column may hold several such pairs.
            /// </summary>
            public class FieldMap
            {
                public string Originator;
                public string Column;
            }
        }
    }
}
