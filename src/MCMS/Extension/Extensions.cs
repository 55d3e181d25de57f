/*
 * Extension helpers used across the layer. They treat null, DBNull and empty strings alike, join
 * an exception chain's messages, and guess a MIME type from leading bytes. They also map sequences
 * to other model types with ValueInjecter, cut in-memory pages into a PagedList that keeps its
 * paging figures, and turn DataTable rows into typed objects by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Omu.ValueInjecter;

namespace MCMS.Common.Extension
{
    public static class ObjectExtension
    {
        /// <summary>
        /// True for null, DBNull and an empty string.
        /// </summary>
        public static bool IsNull(this object obj)
        {
            // A string of spaces is not null here; only length zero counts.
            return obj == null || obj is DBNull || (obj is string && ((string)obj).Length == 0);
        }

        public static bool IsNotNull(this object obj)
        {
            return !obj.IsNull();
        }

        public static int ToInt(this System.Enum value)
        {
            // Gives the enum's numeric value, e.g. TaskType.Unpublish gives 3, the same as
            // Transition.
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// The messages of the exception and all its inner exceptions, one per line.
        /// </summary>
        public static string FullExceptionMessage(this Exception exception)
        {
            var builder = new StringBuilder();
            // Walks from the outer exception inward. E.g. an exception "Save failed" wrapping
            // "Timeout" gives "Save failed", a line break, then "Timeout".
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (builder.Length > 0)
                    builder.AppendLine();
                builder.Append(ex.Message);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Checked in order, and the first entry whose whole byte prefix matches the start of the
        /// array wins.
        /// </summary>
        private static readonly KeyValuePair<byte[], string>[] MimeSignatures =
        {
            new KeyValuePair<byte[], string>(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, "image/png"),
            new KeyValuePair<byte[], string>(new byte[] { 0xFF, 0xD8, 0xFF }, "image/jpeg"),
            new KeyValuePair<byte[], string>(new byte[] { 0x47, 0x49, 0x46, 0x38 }, "image/gif"),
            new KeyValuePair<byte[], string>(new byte[] { 0x42, 0x4D }, "image/bmp"),
            new KeyValuePair<byte[], string>(new byte[] { 0x25, 0x50, 0x44, 0x46 }, "application/pdf"),
            new KeyValuePair<byte[], string>(new byte[] { 0x50, 0x4B, 0x03, 0x04 }, "application/zip"),
            new KeyValuePair<byte[], string>(new byte[] { 0x1F, 0x8B }, "application/x-gzip")
        };

        /// <summary>
        /// The MIME type that the bytes' signature names; application/octet-stream when none fits.
        /// </summary>
        public static string FindMimeFormByteArray(this byte[] bytes)
        {
            foreach (var signature in MimeSignatures)
            {
                // An array shorter than a signature skips it, so an empty array gives
                // application/octet-stream; a null array throws on Length.
                if (bytes.Length >= signature.Key.Length && signature.Key.SequenceEqual(bytes.Take(signature.Key.Length)))
                    return signature.Value;
            }
            return "application/octet-stream";
        }
    }

    public static class ListExtension
    {
        public static List<TDest> ToModel<TSrc, TDest>(this IEnumerable<TSrc> source) where TDest : new()
        {
            // Each item is copied into a new TDest by ValueInjecter's InjectFrom, which fills
            // properties by name. The whole list is built at once, not lazily.
            return source.Select(item => (TDest)new TDest().InjectFrom(item)).ToList();
        }

        public static PagedList<TDest> ToModel<TSrc, TDest>(this PagedList<TSrc> source) where TDest : new()
        {
            // The cast to IEnumerable picks the overload above; without it the call would bind to
            // this overload and recurse. The page index, size and total are carried over
            // unchanged.
            return new PagedList<TDest>(((IEnumerable<TSrc>)source).ToModel<TSrc, TDest>(), source.PageIndex, source.PageSize, source.TotalCount);
        }

        /// <summary>
        /// Page pageIndex (from 1) of pageSize items.
        /// </summary>
        public static PagedList<T> ToPagedList<T>(this IEnumerable<T> source, int pageIndex, int pageSize)
        {
            // The source is enumerated once, so the count and the page come from the same items.
            // E.g. 23 items, pageIndex 3, pageSize 10: skip 20, take 3, TotalCount 23. pageIndex 0
            // gives a negative skip, which Skip treats as zero.
            var items = source.ToList();
            return new PagedList<T>(items.Skip((pageIndex - 1) * pageSize).Take(pageSize), pageIndex, pageSize, items.Count);
        }

        /// <summary>
        /// One T per row; each column fills the property of the same name (any case).
        /// </summary>
        public static IEnumerable<T> ToCollection<T>(this DataTable table) where T : new()
        {
            // Only public writable properties are filled; a column with no matching property is
            // ignored.
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
            var result = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (DataColumn column in table.Columns)
                {
                    // The name match ignores case, so a column "TITLE" fills a property Title.
                    var property = properties.FirstOrDefault(p => string.Equals(p.Name, column.ColumnName, StringComparison.OrdinalIgnoreCase));
                    var value = row[column];
                    // A DBNull cell leaves the property at its default value.
                    if (property == null || value is DBNull)
                        continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    // A Guid held as text is parsed, and any value becomes a string through
                    // ToString. Other mismatches go through Convert.ChangeType, e.g. a decimal
                    // cell into an int property; a value that cannot convert throws.
                    if (type == typeof(Guid) && !(value is Guid))
                        value = Guid.Parse(value.ToString());
                    else if (type == typeof(string))
                        value = value.ToString();
                    else if (!type.IsInstanceOfType(value))
                        value = Convert.ChangeType(value, type);
                    property.SetValue(item, value);
                }
                result.Add(item);
            }
            return result;
        }
    }

    /// <summary>
    /// One page of a larger sequence.
    /// </summary>
    public class PagedList<T> : List<T>
    {
        public PagedList(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount) : base(items)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalCount = totalCount;
        }

        public int PageIndex { get; private set; }
        public int PageSize { get; private set; }
        public int TotalCount { get; private set; }
    }
}
