/*
 * Model of a data-source query, kept as JSON or built in code. It holds an action over an ordered
 * list of tables, where the first is the From table and the others are joined on a condition.
 * Alongside the tables it carries the columns to read or write, filters, sorting, paging, a row
 * limit, count, distinct and history flags, and uploaded files.
 */
using System.Collections.Generic;
using System.Web;

namespace MCMS.Common.Models.ViewModels
{
    public enum ActionType
    {
        /// <summary>
        /// Select is 0, so a new JSonObject with no action set reads as Select.
        /// </summary>
        Select = 0,
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    public enum JoinType
    {
        /// <summary>
        /// From is 0, so a List made with the parameterless constructor counts as a From table.
        /// </summary>
        From = 0,
        Inner = 1,
        Left = 2
    }

    public enum SortDirection
    {
        /// <summary>
        /// None is 0, so a new Sorting has no direction until one is set.
        /// </summary>
        None = 0,
        Asc = 1,
        Desc = 2
    }

    /// <summary>
    /// A data-source query, stored as JSON in DataSource.Query or built in code.
    /// </summary>
    public class JSonObject
    {
        public JSonObject()
        {
            // The collections start empty so code can add to them at once; Paging stays null until
            // set.
            Lists = new List<List>();
            Columns = new List<Column>();
            Filters = new List<Filter>();
            Sorting = new List<Sorting>();
        }

        public ActionType Action { get; set; }
        public List<List> Lists { get; set; }
        public List<Column> Columns { get; set; }
        public List<Filter> Filters { get; set; }
        public List<Sorting> Sorting { get; set; }
        public Paging Paging { get; set; }
        public int Limit { get; set; }
        public bool Count { get; set; }
        public bool Distinct { get; set; }
        /// <summary>
        /// Reads the History tables, as a preview site does.
        /// </summary>
        public bool History { get; set; }
        public string User { get; set; }
        public HttpFileCollectionBase Files { get; set; }
    }

    /// <summary>
    /// A table of the query; the first is the From table, the others are joined On a condition.
    /// </summary>
    public class List
    {
        public List()
        {
        }

        public List(string name)
        {
            Name = name;
            JoinType = JoinType.From;
        }

        public List(string name, JoinType joinType, string on, string shortName)
        {
            Name = name;
            JoinType = joinType;
            On = on;
            ShortName = shortName;
        }

        public string Name { get; set; }
        public JoinType JoinType { get; set; }
        public string On { get; set; }
        public string ShortName { get; set; }
    }

    public class Column
    {
        public Column()
        {
        }

        public Column(string name, string @as)
        {
            Name = name;
            As = @as;
        }

        public string Name { get; set; }
        public string As { get; set; }
        /// <summary>
        /// Value is object, so it can carry any type, not only text.
        /// </summary>
        public object Value { get; set; }
    }

    public class Filter
    {
        public Filter()
        {
        }

        /// <summary>
        /// Criteria is kept as given; this model does not check its value.
        /// </summary>
        public Filter(string column, string criteria, string value)
        {
            Column = column;
            Criteria = criteria;
            Value = value;
        }

        public string Column { get; set; }
        public string Criteria { get; set; }
        public object Value { get; set; }
    }

    public class Sorting
    {
        public string Column { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class Paging
    {
        /// <summary>
        /// PageIndex is text while PageItems is a number, so a reader has to parse the index.
        /// </summary>
        public string PageIndex { get; set; }
        public int PageItems { get; set; }
    }
}
