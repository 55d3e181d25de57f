/*
 * These xUnit tests check how JSON queries become SQL, and how stored data sources run, filter,
 * sort, page, export, write through a list's workflow and call stored procedures. The shared base
 * class sets up the database and a signed-in admin in its constructor. Its helpers build a
 * products table under a fresh name and turn single-quoted query text, with TBL as a placeholder,
 * into JSON, a typed query object or a stored data source. Each test makes its own table or list.
 * This keeps rows from one test out of another. The single preview flag a test changes is reset in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Web;
using BLL;
using BLL.DataSourceManager;
using MCMS.Common;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

#pragma warning disable 618

namespace Tests
{
    /// <summary>
    /// A signed-in administrator's request, a table of products and queries written as JSON with
    /// single quotes, TBL standing for the table's name.
    /// </summary>
    public abstract class DataSourceTestBase
    {
        /// <summary>
        /// These eight bytes are the same bytes Products writes into row a's Data column, so the
        /// JSON export test can compare the exported value with the base64 of this array.
        /// </summary>
        protected static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// xUnit creates a new instance for each fact, so this runs before every test: Db.Ready
        /// first, then the current user becomes "admin" with no roles.
        /// </summary>
        protected DataSourceTestBase()
        {
            Db.Ready();
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity("admin"), new string[0]);
        }

        /// <summary>
        /// Products a(10,x) b(20,x) c(30,y) d(no price,y) e(50, no category); a has a date and a picture.
        /// </summary>
        protected static string Products()
        {
            // A unique name means each call creates a new table, so one test's inserts and deletes
            // never reach another test.
            var t = Db.Unique("P");
            Db.Sql("CREATE TABLE [" + t + "] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] nvarchar(50) NULL, [Price] int NULL, [Cat] nvarchar(10) NULL, [Made] datetime NULL, [Data] varbinary(max) NULL)");
            // Identity ids follow insert order a..e. The date literal uses SQL Server's
            // unseparated yyyyMMdd form, so it reads as 2 January 2020 10:30 whatever the language
            // settings are. That is why the export shows "02.01.2020 10:30".
            Db.Sql("INSERT INTO [" + t + "] ([Name], [Price], [Cat], [Made], [Data]) VALUES ('a', 10, 'x', '20200102 10:30:00', 0x89504E470D0A1A0A), ('b', 20, 'x', NULL, NULL), ('c', 30, 'y', NULL, NULL), ('d', NULL, 'y', NULL, NULL), ('e', 50, NULL, NULL, NULL)");
            return t;
        }

        /// <summary>
        /// Builds JSON by text replacement. With table P1, "{'Name':'TBL'}" becomes {"Name":"P1"}.
        /// Every apostrophe and every "TBL" substring is replaced, so a value can't keep either
        /// one.
        /// </summary>
        protected static string J(string query, string table)
        {
            return query.Replace('\'', '"').Replace("TBL", table);
        }

        /// <summary>
        /// Returns the typed query that SqlGenerator.GetSql, GenerateSql and GetDataSourceResult
        /// also take directly.
        /// </summary>
        protected static JSonObject Q(string query, string table)
        {
            return JsonConvert.DeserializeObject<JSonObject>(J(query, table));
        }

        /// <summary>
        /// Stores the query under a new key and returns the stored view model, whose Id and Key the
        /// tests then use to run it.
        /// </summary>
        protected static DataSourceViewModel Source(string query, string table)
        {
            return DataSourceManager.InsertDataSource(new DataSourceViewModel { Key = Db.Unique("ds"), Title = "Kaynak", Query = J(query, table) });
        }

        /// <summary>
        /// Stores a default for the named parameter, which runs use when the caller gives no value
        /// of that name.
        /// </summary>
        protected static void Default(DataSourceViewModel source, string name, string value)
        {
            DataSourceManager.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = source.Id, Name = name, DataType = 1, DefaultValue = value });
        }

        /// <summary>
        /// Takes alternating names and values and stores values by ToString. For example, P("cat",
        /// "z", "min", 40) gives cat=z and min=40. An odd count fails on pairs[i + 1].
        /// </summary>
        protected static NameValueCollection P(params object[] pairs)
        {
            var result = new NameValueCollection();
            for (var i = 0; i < pairs.Length; i += 2)
                result.Add((string)pairs[i], pairs[i + 1].ToString());
            return result;
        }

        protected static string[] Column(DataTable table, string column = "Name")
        {
            // DBNull becomes null, so expected arrays can hold null, as the Distinct check does.
            return table.Rows.Cast<DataRow>().Select(r => r[column] is DBNull ? null : r[column].ToString()).ToArray();
        }

        protected static string[] Rows(MDataSourceResult result, string column = "Name")
        {
            // The result message is passed to the assert, so a failed run shows its reason. Only
            // the first result table is read.
            Assert.True(result.ResultCode == ResultCode.Successful, result.ResultMessage);
            return Column(result.Results[0], column);
        }

        protected static Guid Add(string table, string title, string slug = null, string value = null)
        {
            var values = new NameValueCollection { { "Title", title } };
            if (slug != null) values.Add("Slug", slug);
            if (value != null) values.Add("Value", value);
            // Adds and approves the item in Db.Turkish as Db.Admin. Slug and Value are sent only
            // when given.
            var added = ListManager.AddAndApproveListItem(table, null, Db.Turkish, values, Db.Admin, null);
            Assert.Equal(ResultType.Success, added.ResultType);
            return added.ContentId;
        }
    }

    public class SqlGenerationTests : DataSourceTestBase
    {
        [Fact]
        public void A_json_query_becomes_sql_from_an_object_a_data_source_its_id_or_its_key()
        {
            var t = Products();
            const string select = "{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'}],'Filters':[{'Column':'TBL.Cat','Value':'$cat'}],'Sorting':[{'Column':'Name'}]}";
            var source = Source(select, t);
            // The same query is reached four ways: as a JSON object, a stored view model, its id
            // and its key. Each must give the same SQL and rows.
            foreach (var op in new[] { new SqlGenerator().GetSql(Q(select, t), P("cat", "x")), new SqlGenerator().GetSql(source, P("cat", "x")),
                new SqlGenerator().GetSql(source.Id, P("cat", "x")), new SqlGenerator().GetSql(source.Key, P("cat", "x")) })
            {
                Assert.Equal(ResultCode.Success, op.ResultCode);
                var sql = (SqlParam)op.Entity;
                // The filter value is sent as the parameter @cat, not written into the SQL text.
                Assert.Contains("WHERE [" + t + "].[Cat] = @cat", sql.SqlString);
                Assert.Equal(new[] { "a", "b" }, Column(DataSourceManager.ToDataTable(sql)));
            }
            Assert.Equal(DataSourceManager.GenerateSql(source, P("cat", "x")), DataSourceManager.GenerateSql(Q(select, t), P("cat", "x")));
            // With no values, $cat stays unresolved and the filter turns into an IS NULL test
            // (note the double spaces).
            Assert.Contains("[" + t + "].[Cat]  IS  NULL", DataSourceManager.GenerateSql(source.Id));

            // Builds the SQL from the JSON and runs it with Execute, which returns the number of
            // affected rows.
            Func<string, NameValueCollection, int> write = (query, values) => DataSourceManager.Execute((SqlParam)new SqlGenerator().GetSql(Q(query, t), values).Entity);
            Assert.Equal(1, write("{'Action':'Insert','Lists':[{'Name':'TBL'}],'Columns':[{'Name':'Name','Value':'$name'},{'Name':'Price','Value':60}]}", P("name", "f")));
            // Price > 40 matches e (50) and the new f (60), so 2 rows get Cat z.
            Assert.Equal(2, write("{'Action':'Update','Lists':[{'Name':'TBL'}],'Columns':[{'Name':'Cat','Value':'$cat'}],'Filters':[{'Column':'Price','Criteria':'>','Value':'$min'}]}", P("cat", "z", "min", 40)));
            // The literal 'z' needs no values, so null is passed. It removes e and f, leaving a..d
            // for the final read.
            Assert.Equal(2, write("{'Action':'Delete','Lists':[{'Name':'TBL'}],'Filters':[{'Column':'Cat','Criteria':'=','Value':'z'}]}", null));
            Assert.Equal(new[] { "a", "b", "c", "d" }, Rows(DataSourceManager.GetDataSourceResult(Q("{'Lists':[{'Name':'TBL'}]}", t))));
        }

        [Fact]
        public void Mistakes_in_a_query_or_a_key_are_reported()
        {
            // The first list carries a join, so there is no FROM list and the expected message
            // comes back.
            Assert.Equal("From ifadesi eksik", DataSourceManager.GenerateSql(Q("{'Lists':[{'Name':'A','JoinType':'Inner','On':'A.Id = B.Id'}]}", "")));
            // The second list has no On clause, which gives the join message.
            Assert.Equal("Join ifadesinde ilişkilendirme yok", DataSourceManager.GenerateSql(Q("{'Lists':[{'Name':'A'},{'Name':'B'}]}", "")));
            Assert.Equal("Veri kaynağı bulunamadı", DataSourceManager.GenerateSql(-1));
            // Broken JSON is reported three ways: GetSql gives JSonError, GenerateSql returns text
            // without SELECT, and a run gives ExceptionOccuried, as it does for an arbitrary
            // object.
            var invalid = new DataSourceViewModel { Query = "{\"Lists\": x}" };
            Assert.Equal(ResultCode.JSonError, new SqlGenerator().GetSql(invalid).ResultCode);
            Assert.DoesNotContain("SELECT", DataSourceManager.GenerateSql(invalid));
            Assert.Equal(ResultCode.ExceptionOccuried, DataSourceManager.GetDataSourceResult(invalid).ResultCode);
            Assert.Equal(ResultCode.ExceptionOccuried, DataSourceManager.GetDataSourceResult(new object()).ResultCode);
            // A null key and id 0 count as missing keys; an unknown key or id gives
            // DataSourceNotFound.
            Assert.Equal(ResultCode.KeyCanNotBeNull, DataSourceManager.GetDataSourceResult((string)null).ResultCode);
            Assert.Equal(ResultCode.KeyCanNotBeNull, DataSourceManager.GetDataSourceResult(0).ResultCode);
            Assert.Equal(ResultCode.DataSourceNotFound, DataSourceManager.GetDataSourceResult("yok").ResultCode);
            Assert.Equal(ResultCode.DataSourceNotFound, DataSourceManager.GetDataSourceResult(-1).ResultCode);
        }
    }

    public class DataSourceRunTests : DataSourceTestBase
    {
        [Fact]
        public void A_data_source_runs_by_key_id_or_object_with_given_or_default_parameters()
        {
            var t = Products();
            var source = Source("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'}],'Filters':[{'Column':'TBL.Cat','Value':'$cat'}],'Sorting':[{'Column':'Name','Direction':'Desc'}]}", t);
            // Default cat is y, used when a run passes no cat.
            Default(source, "cat", "y");

            var byKey = DataSourceManager.GetDataSourceResult(source.Key, P("cat", "x"));
            // An explicit cat=x overrides the default, and the descending sort gives b, a.
            Assert.Equal(new[] { "b", "a" }, Rows(byKey));
            // Without Paging, the three paging out parameters all come back "0".
            Assert.Equal(new[] { "0", "0", "0" }, new[] { "TotalRow", "TotalPage", "CurrentPage" }.Select(k => byKey.OutParameters[k]));
            Assert.Equal(new[] { "d", "c" }, Rows(DataSourceManager.GetDataSourceResult(source.Id)));
            // A value under another name leaves the default in place, so the rows are still from
            // y.
            Assert.Equal(new[] { "d", "c" }, Rows(DataSourceManager.GetDataSourceResult(source.Key, P("other", 1))));

            // An insert run through GetDataSourceResult reports its count in AffectedRow.
            var insert = DataSourceManager.GetDataSourceResult(Q("{'Action':'Insert','Lists':[{'Name':'TBL'}],'Columns':[{'Name':'Name','Value':'f'},{'Name':'Cat','Value':'$cat'}]}", t), P("cat", "y"));
            Assert.Equal("1", insert.OutParameters["AffectedRow"]);
            // The new row f has Cat y, so the default run now returns f, d, c in descending order.
            Assert.Equal(new[] { "f", "d", "c" }, Column(DataSourceManager.GetDataTableByDataSourceByKey(source.Key)));
        }

        [Fact]
        public void Placeholders_in_a_list_with_variables_are_replaced_by_lookup_values()
        {
            var lookup = ListItemFlowTests.NewList(3);
            var slug = Db.Unique("home");
            Add(lookup.TableName, "Ana Sayfa", slug, "/tr/anasayfa");
            var news = ListItemFlowTests.NewList();
            // The title holds the slug in upper case as a placeholder, plus {{Yok}}, which matches
            // no lookup item.
            Add(news.TableName, "Git {{" + slug.ToUpper() + "}} ya da {{Yok}}");
            var query = Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Title'}]}", news.TableName);
            // Until the list has ContainsVariable set, titles come back exactly as stored.
            Assert.Equal(new[] { "Git {{" + slug.ToUpper() + "}} ya da {{Yok}}" }, Rows(DataSourceManager.GetDataSourceResult(query), "Title"));

            news.ContainsVariable = true;
            ListManager.UpdateList(news);
            query = Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Title'}]}", news.TableName);
            // Once the flag is saved, the placeholder becomes the lookup item's Value even though
            // the case differs. The unmatched placeholder is expected as "yok".
            Assert.Equal(new[] { "Git /tr/anasayfa ya da yok" }, Rows(DataSourceManager.GetDataSourceResult(query), "Title"));
        }
    }

    public class JsonQueryRuleTests : DataSourceTestBase
    {
        [Fact]
        public void Filters_compare_with_equals_not_equals_in_and_null_and_all_must_hold()
        {
            var t = Products();
            // Wraps the given filters in a name-sorted select over the products table.
            Func<string, NameValueCollection, string[]> run = (filters, values) => Rows(DataSourceManager.GetDataSourceResult(
                Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'}],'Sorting':[{'Column':'Name'}],'Filters':[" + filters + "]}", t), values));
            Assert.Equal(new[] { "a", "b" }, run("{'Column':'TBL.Cat','Value':'x'}", null));
            // e is missing because its Cat is NULL, which never compares as unequal to 'x' in SQL.
            Assert.Equal(new[] { "c", "d" }, run("{'Column':'TBL.Cat','Criteria':'<>','Value':'x'}", null));
            // The IN value comes from a comma-separated parameter: "10,30" matches a and c.
            Assert.Equal(new[] { "a", "c" }, run("{'Column':'TBL.Price','Criteria':'IN','Value':'$prices'}", P("prices", "10,30")));
            // A JSON null compares with IS NULL, which here matches only d.
            Assert.Equal(new[] { "d" }, run("{'Column':'TBL.Price','Value':null}", null));
            // A parameter that isn't supplied also turns into IS NULL, so only e, with no
            // category, is left.
            Assert.Equal(new[] { "e" }, run("{'Column':'TBL.Cat','Value':'$missing'}", P("other", 1)));
            // The string 'null' with <> works as IS NOT NULL on Price and drops only d.
            Assert.Equal(new[] { "a", "b", "c", "e" }, run("{'Column':'TBL.Price','Criteria':'<>','Value':'null'}", null));
            // All filters must hold: Cat y gives c and d, and d's NULL price fails > 5.
            Assert.Equal(new[] { "c" }, run("{'Column':'TBL.Cat','Value':'y'},{'Column':'TBL.Price','Criteria':'>','Value':'$min'}", P("min", 5)));

            // A column name with a space checks that names coming from parameters are still
            // bracketed properly.
            Db.Sql("ALTER TABLE [" + t + "] ADD [Unit Price] int NULL");
            Db.Sql("UPDATE [" + t + "] SET [Unit Price] = [Price]");
            // Column and operator can also come from parameters, in table.column form.
            Assert.Equal(new[] { "a", "c" }, run("{'Column':'$col','Criteria':'$op','Value':'$prices'}", P("col", t + ".Unit Price", "op", "IN", "prices", "10,30")));
            // Unqualified name: Unit Price > 25 matches c (30) and e (50).
            Assert.Equal(new[] { "c", "e" }, run("{'Column':'$col','Criteria':'$op','Value':'$min'}", P("col", "Unit Price", "op", ">", "min", 25)));
        }

        [Fact]
        public void Sorting_distinct_limit_and_count_shape_the_rows()
        {
            var t = Products();
            // Selects Name and Cat, then appends the given tail to the query.
            Func<string, DataTable> run = rest => DataSourceManager.GetDataSourceResult(Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'},{'Name':'TBL.Cat'}]" + rest + "}", t)).Results[0];
            // Cat descending puts y before x and NULL last. Within y, Price descending puts c (30)
            // before d (NULL). Sorting may use a column that isn't selected.
            Assert.Equal(new[] { "c", "d", "b", "a", "e" }, Column(run(",'Sorting':[{'Column':'Cat','Direction':'Desc'},{'Column':'TBL.Price','Direction':'Desc'}]")));
            // Ascending puts the NULL Cat first (e), then x (a, b) and y (c, d), with Name
            // breaking ties.
            Assert.Equal(new[] { "e", "a", "b", "c", "d" }, Column(run(",'Sorting':[{'Column':'Cat','Direction':'Asc'},{'Column':'Name'}]")));
            Assert.Equal(new[] { null, "x", "y" }, Column(DataSourceManager.GetDataSourceResult(Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Cat'}],'Distinct':true,'Sorting':[{'Column':'Cat'}]}", t)).Results[0], "Cat"));
            Assert.Equal(new[] { "a", "b" }, Column(run(",'Limit':2,'Sorting':[{'Column':'Name'}]")));
            // Limit -1 removes TOP; with no Limit, the SQL has TOP 1000.
            Assert.DoesNotContain("TOP", DataSourceManager.GenerateSql(Q("{'Lists':[{'Name':'TBL'}],'Limit':-1}", t)));
            Assert.Contains("TOP 1000", DataSourceManager.GenerateSql(Q("{'Lists':[{'Name':'TBL'}]}", t)));
            var counted = run(",'Count':true,'Limit':1,'Paging':{'PageIndex':'1','PageItems':1},'Filters':[{'Column':'TBL.Cat','Value':'y'}]");
            // With Count, TotalRow counts every row matching the filter (c and d), not just the
            // one-row page or limit.
            Assert.Equal(new[] { "2" }, Column(counted, "TotalRow"));
        }

        [Fact]
        public void Paging_gives_one_page_with_the_total_rows_pages_and_current_page()
        {
            var t = Products();
            // Two names per page; the page number comes from $page.
            var source = Source("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'}],'Sorting':[{'Column':'Name'}],'Paging':{'PageIndex':'$page','PageItems':2},'Limit':2}", t);
            Default(source, "page", "1");
            // Names a..e sorted, page 2 of size 2 holds c and d. Order within the page isn't
            // checked, so it is sorted here.
            var second = DataSourceManager.GetDataSourceResult(source.Key, P("page", 2));
            Assert.Equal(new[] { "c", "d" }, Rows(second).OrderBy(n => n));
            // 5 rows at 2 per page give ceil(5/2) = 3 pages, and the current page is 2.
            Assert.Equal(new[] { "5", "3", "2" }, new[] { "TotalRow", "TotalPage", "CurrentPage" }.Select(k => second.OutParameters[k]));
            var first = DataSourceManager.GetDataSourceResult(source.Id);
            Assert.Equal(new[] { "a", "b" }, Rows(first).OrderBy(n => n));
            Assert.Equal("1", first.OutParameters["CurrentPage"]);
            Db.Sql("DELETE FROM [" + t + "] WHERE [Name] = 'e'");
            // After e is deleted, 4 rows give 2 pages.
            Assert.Equal("2", DataSourceManager.GetDataSourceResult(source.Id).OutParameters["TotalPage"]);
        }

        [Fact]
        public void Preview_reads_the_live_versions_from_the_History_tables()
        {
            var list = ListItemFlowTests.NewList();
            var t = list.TableName;
            Add(t, "Alfa");
            var beta = Add(t, "Beta");
            var gamma = Add(t, "Gama");
            // Beta is updated and approved, so its live title is "Beta 2".
            Assert.Equal(ResultType.Success, ListManager.UpdateAndApproveListItem(t, beta, Db.Turkish, new NameValueCollection { { "Title", "Beta 2" } }, Db.Admin, null).ResultType);
            // Gama is unpublished, so the live read below leaves it out.
            Assert.Equal(ResultType.Success, ListManager.UnPublishListItem(list.Id, gamma, Db.Admin).ResultType);

            const string titles = "{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Title'}],'Sorting':[{'Column':'Title'}]";
            Assert.Equal(new[] { "Alfa", "Beta 2" }, Rows(DataSourceManager.GetDataSourceResult(Q(titles + "}", t)), "Title").OrderBy(n => n));
            // History makes the query read from the table named after the list plus "History".
            // That still holds Gama, with Beta's latest title.
            var preview = DataSourceManager.GetDataSourceResult(Q(titles + ",'History':true}", t));
            Assert.Contains("[" + t + "History]", preview.Sql);
            Assert.Equal(new[] { "Alfa", "Beta 2", "Gama" }, Rows(preview, "Title").OrderBy(n => n));
            // Descending by title, page 1 of 2 holds Gama and Beta 2, and TotalRow still counts
            // all 3.
            var paged = DataSourceManager.GetDataSourceResult(Q(titles.Replace("'Title'}", "'Title','Direction':'Desc'}") + ",'History':true,'Paging':{'PageIndex':'1','PageItems':2}}", t));
            Assert.Equal(new[] { "Beta 2", "Gama" }, Rows(paged, "Title").OrderBy(n => n));
            Assert.Equal("3", paged.OutParameters["TotalRow"]);

            // Preview mode makes a plain query return the same rows as History. The flag lives on
            // shared settings, so finally turns it off again.
            SettingContext.Current.IsPreview = true;
            try
            {
                Assert.Equal(new[] { "Alfa", "Beta 2", "Gama" }, Rows(DataSourceManager.GetDataSourceResult(Q(titles + "}", t)), "Title").OrderBy(n => n));
            }
            finally
            {
                SettingContext.Current.IsPreview = false;
            }

            // Copies ContentId, BundleGuid and Title from the history rows into a plain table,
            // then pages that table with History on. Page 2 of size 2 in descending order holds
            // only Alfa, and TotalRow is 3.
            var copy = Db.Unique("V");
            Db.Sql("CREATE TABLE [" + copy + "] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [ContentId] uniqueidentifier NULL, [BundleGuid] uniqueidentifier NULL, [Title] nvarchar(256) NULL)");
            Db.Sql("INSERT INTO [" + copy + "] ([ContentId], [BundleGuid], [Title]) SELECT [ContentId], [BundleGuid], [Title] FROM [" + t + "History]");
            paged = DataSourceManager.GetDataSourceResult(Q(titles.Replace("'Title'}", "'Title','Direction':'Desc'}") + ",'History':true,'Paging':{'PageIndex':'2','PageItems':2}}", copy));
            Assert.Equal(new[] { "Alfa" }, Rows(paged, "Title"));
            Assert.Equal("3", paged.OutParameters["TotalRow"]);
        }
    }

    public class DataSourceExportTests : DataSourceTestBase
    {
        [Fact]
        public void Results_are_exported_as_json_csv_and_zipped_xml()
        {
            var t = Products();
            var withFiles = Source("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'},{'Name':'TBL.Made'},{'Name':'TBL.Data'}],'Filters':[{'Column':'TBL.Cat','Value':'$cat'}],'Sorting':[{'Column':'Name'}]}", t);
            // With the third argument true, the output has line breaks. Dates use the given
            // format, so row a shows 02.01.2020 10:30.
            var json = DataSourceManager.OutputAsJson(withFiles, P("cat", "x"), true, "dd.MM.yyyy HH:mm");
            Assert.Equal(ResultType.Successful, json.ResultType);
            Assert.Contains("\n", (string)json.Entity);
            var rows = JArray.Parse((string)json.Entity);
            Assert.Equal(new[] { "a", "b" }, rows.Select(r => (string)r["Name"]));
            Assert.Equal("02.01.2020 10:30", (string)rows[0]["Made"]);
            // A binary value is exported as "image/png*" followed by its base64; a NULL binary
            // value becomes JSON null.
            Assert.Equal("image/png*" + Convert.ToBase64String(Png), (string)rows[0]["Data"]);
            Assert.Equal(JTokenType.Null, rows[1]["Data"].Type);
            // No matching rows gives an empty array.
            Assert.Equal("[]", DataSourceManager.OutputAsJson(withFiles, P("cat", "q"), false, null).Entity);

            var prices = Source("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Name'},{'Name':'TBL.Data'},{'Name':'TBL.Price'}],'Filters':[{'Column':'TBL.Cat','Value':'$cat'}],'Sorting':[{'Column':'Name'}]}", t);
            // CSV uses the given separator and a header row, and the Data column does not appear.
            // Line breaks follow Environment.NewLine.
            Assert.Equal("Name;Price\r\na;10\r\nb;20\r\n".Replace("\r\n", Environment.NewLine), DataSourceManager.OutputAsCsv(prices.Key, ";", P("cat", "x")));

            var table = new DataTable();
            // The Excel output is gzip-compressed DataTable XML. Price's int type survives the
            // round trip.
            using (var zip = new GZipStream(new MemoryStream(DataSourceManager.OutputAsExcel(prices.Key, P("cat", "y"))), CompressionMode.Decompress))
                table.ReadXml(zip);
            Assert.Equal(typeof(int), table.Columns["Price"].DataType);
            Assert.Equal(new[] { "c", "d" }, Column(table));
            Assert.Equal(30, table.Rows[0]["Price"]);

            // Failures: a null key gives "Error" as CSV and null as Excel. A source with an empty
            // query gives Failed as JSON.
            Assert.Equal("Error", DataSourceManager.OutputAsCsv(null, ";", null));
            Assert.Null(DataSourceManager.OutputAsExcel(null, null));
            Assert.Equal(ResultType.Failed, DataSourceManager.OutputAsJson(new DataSourceViewModel { Query = "{}" }, null, false, null).ResultType);
        }
    }

    public class DataSourceListWriteTests : DataSourceTestBase
    {
        [Fact]
        public void Inserts_updates_and_deletes_on_a_list_go_through_its_workflow()
        {
            var list = ListItemFlowTests.NewList();
            // Adds a Price field to the new list so the writes below can set it.
            ListManager.UpdateListColumns(new List<ListColumnViewModel> { new ListColumnViewModel { ListId = list.Id, FieldName = "Price", Title = "Fiyat", Type = 21, SortOrder = 6, CreatedBy = Db.Admin, UpdatedBy = Db.Admin, CreateDate = DateTime.Now, UpdateDate = DateTime.Now } });
            var t = list.TableName;
            // The list entry carries JoinType Inner, and the user comes from $user.
            var insert = Source("{'Action':'Insert','Lists':[{'Name':'TBL','JoinType':'Inner'}],'Columns':[{'Name':'Title','Value':'$title'},{'Name':'Price','Value':'$price'},{'Name':'SiteLanguageId','Value':'$language'}],'User':'$user'}", t);
            var apple = DataSourceManager.GetDataSourceResult(insert.Key, P("title", "Elma", "price", 5, "language", Db.Turkish, "user", Db.Admin));
            Assert.Equal(ResultCode.Successful, apple.ResultCode);
            // The insert returns the new ContentId, and that content is live right away.
            Assert.True(ListManager.GetContentById(Guid.Parse(apple.OutParameters["ContentId"])).IsLive);
            DataSourceManager.GetDataSourceResult(insert.Key, P("title", "Apple", "price", 5, "language", Db.English, "user", Db.Admin));
            var live = Q("{'Lists':[{'Name':'TBL'}],'Columns':[{'Name':'TBL.Title'},{'Name':'TBL.Price'},{'Name':'TBL.SiteLanguageId'}],'Sorting':[{'Column':'Title'}]}", t);
            // Shows each item as title/price/language, with tr for Db.Turkish and en otherwise.
            Func<string> items = () => string.Join(" ", DataSourceManager.GetDataSourceResult(live).Results[0].Rows.Cast<DataRow>().Select(r => r[0] + "/" + r[1] + "/" + (r[2].Equals(Db.Turkish) ? "tr" : "en")));
            Assert.Equal("Apple/5/en Elma/5/tr", items());

            var update = DataSourceManager.GetDataSourceResult(Q("{'Action':'Update','Lists':[{'Name':'TBL','JoinType':'Inner'}],'Columns':[{'Name':'Price','Value':'$price'}],'Filters':[{'Column':'TBL.Price','Criteria':'=','Value':'5'}]}", t), P("price", 8));
            Assert.Equal(ResultCode.Successful, update.ResultCode);
            // Both items had price 5, so both are updated.
            Assert.Equal("2", update.OutParameters["AffectedRow"]);
            Assert.Equal("Apple/8/en Elma/8/tr", items());

            var delete = DataSourceManager.GetDataSourceResult(Q("{'Action':'Delete','Lists':[{'Name':'TBL','JoinType':'Inner'}],'Filters':[{'Column':'TBL.Title','Criteria':'=','Value':'Elma'}]}", t));
            Assert.Equal(ResultCode.Successful, delete.ResultCode);
            Assert.Equal("1", delete.OutParameters["AffectedRow"]);
            Assert.Equal("Apple/8/en", items());
            // The deleted item is still found by id but is flagged IsDeleted.
            Assert.True(ListManager.GetContentById(Guid.Parse(apple.OutParameters["ContentId"])).IsDeleted);

            // This delete differs from the last one only in having no JoinType. It ends with
            // FailedWorkflow and removes nothing.
            var wrong = DataSourceManager.GetDataSourceResult(Q("{'Action':'Delete','Lists':[{'Name':'TBL'}],'Filters':[{'Column':'TBL.Title','Criteria':'=','Value':'Apple'}]}", t));
            Assert.Equal(ResultCode.FailedWorkflow, wrong.ResultCode);
            Assert.Equal("Apple/8/en", items());
        }
    }

    public class DataSourceDefinitionTests : DataSourceTestBase
    {
        [Fact]
        public void Data_sources_and_their_parameters_are_stored_read_changed_and_removed()
        {
            var key = Db.Unique("ds");
            var source = DataSourceManager.InsertDataSource(new DataSourceViewModel { Key = key, Title = "Haberler", Query = "{}" });
            Assert.True(source.Id > 0);
            source.Title = "Son Haberler";
            DataSourceManager.UpdateDataSource(source);
            Assert.Equal("Son Haberler", DataSourceManager.GetDataSourceById(source.Id).Title);
            Assert.Equal(source.Id, DataSourceManager.GetDataSourceByKey(key).Id);
            Assert.Equal("Son Haberler", DataSourceManager.GetDataSourceViewModelByKey(key).Title);
            Assert.Equal(key, DataSourceManager.GetDataSourceModelById(source.Id).Key);
            Assert.Equal(new[] { source.Id }, DataSourceManager.GetListByCriteria(d => d.Key == key).Select(d => d.Id));

            // A parameter can point at a lookup list. Its model then shows that list's title, and
            // a parameter without one shows "".
            var category = DataSourceManager.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = source.Id, Name = "cat", DataType = 1, DefaultValue = "x", LookupListId = 1 });
            var page = DataSourceManager.InsertDataSourceParameter(new DataSourceParameterViewModel { DataSourceId = source.Id, Name = "page", DataType = 21, DefaultValue = "1" });
            // Ids increase in insert order, which is also the order the parameters are read back
            // in.
            Assert.True(page.Id > category.Id);
            page.DefaultValue = "2";
            Assert.Equal(1, DataSourceManager.UpdateDataSourceParameter(page));
            Assert.Equal(new[] { "cat=x", "page=2" }, DataSourceManager.GetDataSourceParametersByDataSourceId(source.Id).Select(p => p.Name + "=" + p.DefaultValue));
            var models = DataSourceManager.GetDataSourceParameterByDataSourceId(source.Id);
            Assert.Equal(new[] { "Site Dilleri", "" }, models.Select(p => p.ListViewModel.Title));
            Assert.Equal(new[] { "x", "2" }, models.Select(p => p.DefaultValueViewModel.Value));
            // Called with the data source's id; afterwards the source has no parameters.
            Assert.Equal(1, DataSourceManager.DeleteDataSourceParameter(source.Id));
            Assert.Empty(DataSourceManager.GetDataSourceParametersByDataSourceId(source.Id));

            Assert.Equal(new[] { 1, 3, 8, 9, 17, 19, 21, 22, 23, 24, 25, 26 }, DataSourceManager.GetDataTypes().Select(d => d.DataType).OrderBy(d => d));
            Assert.Equal(typeof(DateTime), DataSourceManager.GetDataTypes().Single(d => d.DataTypeName == "Tarih").Type);
            // Column names come back in the table's declared order.
            Assert.Equal(new[] { "Id", "Name", "Price", "Cat", "Made", "Data" }, DataSourceManager.GetColumnNameByTableName(Products()));

            Assert.Equal(1, DataSourceManager.DeleteDataSource(source.Id));
            Assert.Null(DataSourceManager.GetDataSourceById(source.Id));
            // After deletion, lookup by id gives null, while lookup by key gives a model with Id
            // 0.
            Assert.Equal(0, DataSourceManager.GetDataSourceViewModelByKey(key).Id);
        }
    }

    public class StoredProcedureDataSourceTests : DataSourceTestBase
    {
        [Fact]
        public void Stored_procedures_are_listed_described_and_run_as_data_sources()
        {
            var t = Products();
            var procedure = Db.Unique("sp");
            // Four inputs and one OUTPUT. total counts the Cat rows without the price test.
            Db.Sql("CREATE PROCEDURE [" + procedure + "] @cat nvarchar(10), @min int, @since date, @rate decimal(9,2), @total int OUTPUT AS SELECT [Name] FROM [" + t + "] WHERE [Cat] = @cat AND [Price] >= @min ORDER BY [Name]; SET @total = (SELECT COUNT(*) FROM [" + t + "] WHERE [Cat] = @cat)");
            Assert.Contains(procedure, DataSourceManager.GetProcedures());

            var parameters = DataSourceManager.GetProcedureParameters(procedure);
            // Parameters come back in declaration order, each with a type code, and only total is
            // marked as out.
            Assert.Equal(new[] { "cat/3/False", "min/21/False", "since/9/False", "rate/19/False", "total/21/True" }, parameters.Select(p => p.Name + "/" + p.DataType + "/" + p.IsOut));

            var source = DataSourceManager.InsertDataSource(new DataSourceViewModel { Key = Db.Unique("ds"), Title = "Yordam", DataSourceType = 1, StoredProcedureName = procedure, Query = "{}" });
            // The described parameters are saved on the data source so runs can bind them by name.
            foreach (var parameter in parameters)
            {
                parameter.DataSourceId = source.Id;
                DataSourceManager.InsertDataSourceParameter(parameter);
            }
            // since and rate are not passed. cat x with min 15 keeps b (20) and drops a (10),
            // while total counts both x rows, 2.
            var run = DataSourceManager.GetDataSourceResult(source.Key, P("cat", "x", "min", 15));
            Assert.Equal(new[] { "b" }, Rows(run));
            Assert.Equal("2", run.OutParameters["total"]);
            // d's NULL price fails >= 0, so only c is returned.
            Assert.Equal(new[] { "c" }, Rows(DataSourceManager.GetDataSourceResult(source.Key, P("cat", "y", "min", 0))));
            // For a procedure source, GenerateSql returns the procedure's name instead of SQL.
            Assert.Equal(procedure, DataSourceManager.GenerateSql(source.Id));
        }
    }
}
