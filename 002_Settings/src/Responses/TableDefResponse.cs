/*
 * Parallel Keys and Values string lists; the nested ColumnDefinition class has no members.
 */
using System;
using System.Collections.Generic;

namespace PolarisApi
{
    public class TableDefResponse : ApiResponse
    {
        public List<String> Keys;
        public List<String> Values;

        public class ColumnDefinition
        {
        }

        public TableDefResponse() : base()
        {
        }
    }
}
