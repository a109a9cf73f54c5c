// SQL Server stand-in (stubs/SqlServer): SQL Server cannot be had on these machines. This part holds the
// "Diagnostics" database in memory: its four tables, the queue of new occurrences and the stored procedures
// that src/Leap.Diagnostics/Data calls, written from those callers (see ../shared/SQLSERVER-STANDIN.md).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public class Table
    {
        public readonly string[] Columns;
        public readonly List<object[]> Rows = new List<object[]>();
        private int nextId = 1;

        public Table(params string[] columns)
        {
            Columns = columns;
        }

        public object[] Find(object id)
        {
            return Rows.Find(r => Database.Same(r[0], id));
        }

        public List<object[]> Where(string column, object value)
        {
            int index = Array.IndexOf(Columns, column);
            return Rows.FindAll(r => Database.Same(r[index], value));
        }

        public int Insert(Dictionary<string, object> parameters)
        {
            object[] row = new object[Columns.Length];
            row[0] = nextId++;
            Fill(row, parameters);
            Rows.Add(row);
            return (int)row[0];
        }

        public void Update(Dictionary<string, object> parameters)
        {
            object[] row = Find(parameters["@" + Columns[0]]);
            if (row != null) Fill(row, parameters);
        }

        public void Delete(Dictionary<string, object> parameters)
        {
            Rows.Remove(Find(parameters["@" + Columns[0]]));
        }

        /// <summary>
        /// A parameter that names no column is ignored here, whereas SQL Server refuses an argument
        /// that the procedure does not declare.
        /// </summary>
        private void Fill(object[] row, Dictionary<string, object> parameters)
        {
            for (int i = 1; i < Columns.Length; i++)
            {
                object value;
                row[i] = parameters.TryGetValue("@" + Columns[i], out value) ? value : null;
            }
        }
    }

    /// <summary>What a procedure answers: a result set (when Table is set) and its output parameters.</summary>
    public class Result
    {
        public Table Table;
        public List<object[]> Rows;
        public readonly Dictionary<string, object> Outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Result(Table table, IEnumerable<object[]> rows)
        {
            Table = table;
            Rows = rows == null ? null : rows.ToList();
        }

        public Result Output(string name, object value)
        {
            Outputs[name] = value;
            return this;
        }
    }

    public class Database
    {
        private readonly Table errors = new Table("ErrorId", "SourceComputer", "ExceptionXml", "AppDomain", "StackTrace", "ErrorMessage", "Hash");
        private readonly Table occurences = new Table("OccurenceId", "ThrownAt", "Errors_ErrorId", "Guid");
        private readonly Table tags = new Table("TagId", "TagName");
        private readonly Table tagsErrors = new Table("TagsErrorsId", "Tags_TagId", "Errors_ErrorId");
        private readonly Queue<int> queue = new Queue<int>();
        private readonly Dictionary<string, Func<Dictionary<string, object>, Result>> procedures =
            new Dictionary<string, Func<Dictionary<string, object>, Result>>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            Maintain("Errors", errors, "@ErrorId");
            Maintain("Occurences", occurences, "@OccurenceId");
            Maintain("Tags", tags, "@TagId");
            Maintain("TagsErrors", tagsErrors, "@TagsErrorId");

            procedures["Errors_GetByHash"] = p => new Result(errors, errors.Where("Hash", p["@Hash"]));
            procedures["Errors_GetByOccurences"] = p => new Result(errors, ((string)p["@Ids"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => occurences.Find(int.Parse(id))).Where(o => o != null).Select(o => errors.Find(o[2])).Where(e => e != null).Distinct());
            procedures["Errors_Search"] = p => Search(p, true);
            Func<Dictionary<string, object>, Result> insertOccurence = procedures["Occurences_Insert"];
            procedures["Occurences_Insert"] = p =>
            {
                Result result = insertOccurence(p);
                queue.Enqueue((int)result.Outputs["@OccurenceId"]);
                return result;
            };
            procedures["Occurences_GetByErrorId"] = p => new Result(occurences, occurences.Where("Errors_ErrorId", p["@Errors_ErrorId"]));
            procedures["Occurences_Search"] = p => Search(p, false);
            procedures["Occurences_GetMostRecentByErrorId"] = p => new Result(occurences,
                occurences.Where("Errors_ErrorId", p["@Errors_ErrorId"]).OrderByDescending(o => (DateTime)o[1]).Take(1));
            procedures["Occurences_GetByGuid"] = p => new Result(occurences, occurences.Where("Guid", p["@Guid"]));
            procedures["ServiceBroker_PopOccurence"] = p =>
            {
                object[] row = null;
                while (row == null && queue.Count > 0) row = occurences.Find(queue.Dequeue());
                return new Result(occurences, row == null ? new object[0][] : new[] { row });
            };
            procedures["Tags_GetByName"] = p => new Result(tags, tags.Where("TagName", p["@Tag"]));
            procedures["TagsErrors_GetByTagId"] = p => new Result(tagsErrors, tagsErrors.Where("Tags_TagId", p["@Tags_TagId"]));
            procedures["TagsErrors_GetByErrorId"] = p => new Result(tagsErrors, tagsErrors.Where("Errors_ErrorId", p["@Errors_ErrorId"]));
            procedures["TagsErrors_GetByErrorIdAndTagId"] = p => new Result(tagsErrors,
                tagsErrors.Where("Errors_ErrorId", p["@ErrorId"]).FindAll(te => Same(te[1], p["@TagId"])));
        }

        /// <summary>Insert, Update, Delete, GetById and GetAll of one table.</summary>
        private void Maintain(string name, Table table, string getByIdParameter)
        {
            procedures[name + "_Insert"] = p => new Result(null, null).Output("@" + table.Columns[0], table.Insert(p));
            procedures[name + "_Update"] = p => { table.Update(p); return new Result(null, null); };
            procedures[name + "_Delete"] = p => { table.Delete(p); return new Result(null, null); };
            procedures[name + "_GetById"] = p => new Result(table, table.Where(table.Columns[0], p[getByIdParameter]));
            procedures[name + "_GetAll"] = p => new Result(table, table.Rows);
        }

        public Result Execute(string procedure, Dictionary<string, object> parameters)
        {
            Func<Dictionary<string, object>, Result> body;
            if (!procedures.TryGetValue(procedure, out body))
                throw new Exception("Could not find stored procedure '" + procedure + "'.");
            // This one lock makes every procedure run alone across all connections, where SQL
            // Server runs sessions side by side.
            lock (this)
            {
                return body(parameters);
            }
        }

        /// <summary>Errors_Search and Occurences_Search: every NULL parameter does not filter.</summary>
        private Result Search(Dictionary<string, object> p, bool errorsWanted)
        {
            object from = p["@FromDate"], to = p["@ToDate"], errorId = p["@ErrorId"], limit = p["@Limit"];
            string[] wanted = p["@Tags"] == null ? new string[0] : ((string)p["@Tags"]).Split(',');
            List<object[]> matches = occurences.Rows
                .Where(o => (from == null || (DateTime)o[1] >= (DateTime)from) && (to == null || (DateTime)o[1] <= (DateTime)to))
                .Where(o => (errorId == null || Same(o[2], errorId)) && wanted.All(tag => TagNames(o[2]).Contains(tag, StringComparer.OrdinalIgnoreCase)))
                .OrderByDescending(o => (DateTime)o[1]).ThenByDescending(o => (int)o[0]).ToList();
            List<object[]> rows = errorsWanted ? matches.Select(o => errors.Find(o[2])).Where(e => e != null).Distinct().ToList() : matches;
            return new Result(errorsWanted ? errors : occurences, rows.Take(limit == null ? rows.Count : (int)limit))
                .Output("@TotalRows", rows.Count);
        }

        private IEnumerable<string> TagNames(object errorId)
        {
            return tagsErrors.Where("Errors_ErrorId", errorId).Select(te => tags.Find(te[1])).Where(t => t != null).Select(t => (string)t[1]);
        }

        /// <summary>Equality as SQL Server's default collation has it: NULL matches nothing, text ignores case.</summary>
        public static bool Same(object a, object b)
        {
            if (a == null || b == null) return false;
            if (a is string || b is string) return string.Equals(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            return a.Equals(b);
        }
    }
}
