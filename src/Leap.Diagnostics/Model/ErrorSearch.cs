/*
 * Search filters; every field is nullable, so a new value starts with all of them null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Leap.Diagnostics.Data;
using Leap.Diagnostics.Model;

namespace Leap.Diagnostics.Model
{
    public struct ErrorSearch
    {
        public DateTime? FromDate;
        public DateTime? ToDate;
        public List<string> Tags;
        public int? Limit;
        public int? ErrorId;
    }
}
