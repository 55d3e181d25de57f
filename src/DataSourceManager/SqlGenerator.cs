/*
 * Turns a data source definition into a SqlParams object with SQL text, a command type and named
 * parameter values. The GetSql overloads load the definition by id or key, deserialize its Query
 * into JSonObject and set InParameters. CreateSqlParams then picks GetSelect, GetUpdate, GetDelete
 * or GetInsert by Action, while a non-zero DataSourceType builds a stored procedure call instead.
 * For selects, InitSelectDefaultValue first rewrites JSonObject in place, and the fragment
 * builders read the result. IsRunningSite decides whether list tables become History tables and
 * whether Content live-bundle joins are added. SqlParams and _paramsList persist across calls on
 * one instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DbExtensions;
using MCMS.Common;
using MCMS.Common.Cache;
using MCMS.Common.Exceptions;
using MCMS.Common.Extension;
using MCMS.Common.Helper;
using MCMS.Common.Json;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using Newtonsoft.Json;
using Omu.ValueInjecter;
using Column = MCMS.Common.Models.ViewModels.Column;

namespace BLL.DataSourceManager
{
    public class SqlGenerator
    {
        #region Constant Fields

        /// <summary>
        /// CreateTableName appends this suffix to registered list tables outside the running site.
        /// IsListTable also treats any list whose name contains it as a list table, and in that
        /// mode GetAlians strips it from aliases.
        /// </summary>
        private const string TableExtensionName = "History";

        /// <summary>
        /// Cache key under which ListOfTable stores the registered list tables.
        /// </summary>
        private const string ListKey = "AllList";

        /// <summary>
        /// Operators accepted when a filter's criteria is parametric. GetWhere throws McmsException
        /// for a resolved parametric criteria outside this set. Criteria written literally in the
        /// JSON are not checked against it.
        /// </summary>
        private static readonly string[] Criterias = { "=", "<>", "!=", ">", "<", ">=", "<=", "IN", "LIKE" };

        #endregion

        #region Property

        /// <summary>
        /// Running site implementation
        /// true olarak döner ise Preview tablo isimleri tekilname olarak çevirilmez
        /// false olarak döner ise Preview tablo isimleri tekil isimlere çevirilir
        /// </summary>
        public Boolean IsRunningSite
        {
            // A query that sets History is treated as not running on the site, even outside
            // preview, so CreateTableName swaps list tables for their History tables. Otherwise,
            // and when no JSonObject is loaded yet, the value is the inverse of the current
            // preview setting.
            get
            {
                if (JSonObject == null) return !SettingContext.Current.IsPreview;
                if (JSonObject.History) return false;
                return !SettingContext.Current.IsPreview;
            }
        }

        /// <summary>
        /// Bütün Liste tablolları aramak için kullanılan method
        /// </summary>
        public List<ListViewModel> ListOfTable
        {
            // The cached list is returned only when the key exists and the request has no user or
            // an unauthenticated one. Authenticated requests, and any request on a cache miss,
            // read ListManager.GetAllList again and overwrite the cache. HasListTable and
            // IsListTable read this property on every call, so building one query can trigger
            // several reads.
            get
            {
                if (CacheManager.GetInstance().Contains(ListKey))
                {
                    if (HttpContext.Current.User == null || !HttpContext.Current.User.Identity.IsAuthenticated)
                    {
                        return CacheManager.GetInstance().Get<List<ListViewModel>>(ListKey);
                    }
                }

                var lists = ListManager.GetAllList().ToList();
                CacheManager.GetInstance().Set(ListKey, lists);

                return lists;
            }
        }

        /// <summary>
        /// Json olarak dışarı dönülecek objeyi döner
        /// </summary>
        public JSonObject JSonObject { get; set; }

        /// <summary>
        /// Veri kaynağına ait tabloların listesi
        /// </summary>
        public List<DataSourceParameter> DataSourceParameters { get; set; }
        
        /// <summary>
        /// Collects SqlString, CommandType and NameValues while a statement is built, and is handed
        /// back as the result Entity. It is created once in the constructor and no GetSql overload
        /// replaces it, so name values from earlier calls on the same instance remain in
        /// NameValues.
        /// </summary>
        private SqlParam SqlParams { get; set; }

        #endregion

        #region In Parameters

        /// <summary>
        /// Dışarıdan gelen In Parameterlerdir
        /// </summary>
        public NameValueCollection InParameters { get; set; }

        #endregion

        #region Params List

        //Linq Where scope list için kullanılan list bu liste init olduktan sonra değiştireilmemeli list olarak üretilmeli
        private readonly List<String> _paramsList = new List<string>();

        #endregion

        #region Constructor

        /// <summary>
        /// Class SqlGenerator
        /// </summary>
        public SqlGenerator()
        {
            // All three collections start empty so the builders can add to them without null
            // checks; GetSql later replaces InParameters and DataSourceParameters.
            InParameters = new NameValueCollection();
            SqlParams = new SqlParam();
            DataSourceParameters = new List<DataSourceParameter>();
        }

        #endregion

        #region Private

        /// <summary>
        /// Any Action other than Insert, Update or Delete, including an unset value, produces a
        /// SELECT.
        /// </summary>
        private OperationResult CreateSqlParams()
        {
            OperationResult op;
            switch (JSonObject.Action)
            {
                case ActionType.Insert:
                    op = GetInsert();
                    break;
                case ActionType.Update:
                    op = GetUpdate();
                    break;
                case ActionType.Delete:
                    op = GetDelete();
                    break;
                default:
                    op = GetSelect();
                    break;
            }
            return op;
        }

        /// <summary>
        /// Each parameter declared for the data source becomes one NameValue. Its value is read
        /// from inParameters by name and is null when the caller did not send it; its direction is
        /// Output when IsOut is set. Entries in inParameters with no declared parameter are
        /// ignored. With CommandType set to StoredProcedure, SqlString carries only the procedure
        /// name.
        /// </summary>
        private OperationResult CreateStoredProcedureParams(NameValueCollection inParameters, String procedureName, List<DataSourceParameter> dataSourceParameters)
        {
            SqlParams.CommandType = CommandType.StoredProcedure;
            foreach (var parameter in dataSourceParameters)
            {
                var data = inParameters[parameter.Name];
                var nameValue = new NameValue(parameter.Name, data) { ParameterDirection = parameter.IsOut ? ParameterDirection.Output : ParameterDirection.Input };

                SqlParams.NameValues.Add(nameValue);
            }

            SqlParams.SqlString = procedureName;

            return new OperationResult(ResultCode.Success)
            {
                ResultCode = ResultCode.Success,
                ResultType = ResultType.Success,
                Title = "Başarılı",
                Entity = SqlParams
            };
        }

        /// <summary>
        /// Create new param name
        /// </summary>
        /// <param name="column"></param>
        /// <param name="value">Where kısmındaki değer</param>
        /// <returns></returns>
        private String GetParamName(String column, object value)
        {
            // When IsParmetric reports either argument, the name is @ followed by the column, or
            // else the value, with every $ removed; the column wins when both qualify, so a
            // parametric column "$Title" gives "@Title". Such names are not recorded in
            // _paramsList, so two filters using the same parameter get the same name and GetWhere
            // adds its NameValue once.
            String result = "@";

            if (value.IsParmetric(InParameters) || column.IsParmetric(InParameters))
            {
                if (column.IsParmetric(InParameters))
                {
                    result += column.Replace("$", "");
                }
                else
                {
                    result += value.ToString().Replace("$", "");
                }
            }
            else
            {
                // Non-parametric names are built from the resolved column: brackets removed, each
                // non-word character turned into an underscore and a six-character random suffix
                // added. So "[Content].[Title]" becomes "@Content_Title" followed by six random
                // characters.
                var columnName = column.ToValue(InParameters);
                if (columnName.Contains("[") || columnName.Contains("]"))
                {
                    columnName = columnName.Replace("[", "").Replace("]", "");
                }

                //random olacak list içinde 1000 döngü dönmesini engelliyor
                String randomText;
                // The draw repeats until the suffix is absent from _paramsList, which only grows,
                // so random suffixes stay distinct across all names this instance generates.
                do
                {
                    randomText = CommonHelper.GenerateAlphaNumericString(6);
                }
                while (_paramsList.Contains(randomText));

                result += Regex.Replace(columnName, @"\W", "_") + randomText;
                _paramsList.Add(randomText);
            }
            return result;
        }

        #endregion

        #region Public

        /// <summary>
        /// Json parse data source object to SqlParams object
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="inParameters"></param>
        /// <returns></returns>
        public OperationResult GetSql(DataSourceViewModel dataSource, NameValueCollection inParameters = null)
        {
            // Parameters are loaded before the query is parsed, so InitSelectDefaultValue can fill
            // their defaults into InParameters and the stored procedure path knows which names to
            // pass.
            DataSourceParameters = DataSourceManager.GetDataSourceParametersByDataSourceId(dataSource.Id);

            var result = new OperationResult(ResultCode.Success);

            //Json Setting for string mismatch column name
            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.Converters.Add(new StringConverter());

            try
            {
                // Query is deserialized for both data source types, so a malformed Query also
                // stops the stored procedure path and is reported as JSonError.
                JSonObject = JsonConvert.DeserializeObject<JSonObject>(dataSource.Query, jsonSettings);

                // A null or empty collection is replaced by a new one. A non-empty one is used as
                // is, so defaults added later by InitSelectDefaultValue land in the caller's
                // collection.
                InParameters = ((inParameters != null) && (inParameters.Count > 0)) ? inParameters : new NameValueCollection();

                // DataSourceType 0 marks a JSON query description; any other value is treated as a
                // stored procedure.
                if (dataSource.DataSourceType == 0)
                {
                    result = CreateSqlParams();
                }
                else
                {
                    result = CreateStoredProcedureParams(InParameters, dataSource.StoredProcedureName, DataSourceParameters);
                }
            }
            catch (JsonReaderException ex)
            {
                // Exceptions from parsing or from the builders are not rethrown. The caller sees
                // them only as ResultCode JSonError or Error, with the exception message in Text.
                result.ResultCode = ResultCode.JSonError;
                result.Text = ex.Message;
            }
            catch (Exception ex)
            {
                result.ResultCode = ResultCode.Error;
                result.Text = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Json parse TableViewModel to SqlParams object 
        /// </summary>
        /// <param name="jsonRootObject"></param>
        /// <param name="inParameters"></param>
        /// <returns></returns>
        public OperationResult GetSql(JSonObject jsonRootObject, NameValueCollection inParameters = null)
        {
            // Without a stored data source there are no declared parameters, so this path adds no
            // defaults to InParameters.
            JSonObject = jsonRootObject;
            DataSourceParameters = new List<DataSourceParameter>();

            var result = new OperationResult(ResultCode.Success);
            try
            {
                InParameters = ((inParameters != null) && (inParameters.Count > 0)) ? inParameters : new NameValueCollection();

                result = CreateSqlParams();
            }
            catch (JsonReaderException ex)
            {
                result.ResultCode = ResultCode.JSonError;
                result.Text = ex.Message;
            }
            catch (Exception ex)
            {
                result.ResultCode = ResultCode.Error;
                result.Text = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Json parse DataSource entity to SqlParams object 
        /// </summary>
        /// <param name="id">Datasource Id</param>
        /// <param name="inParameters"></param>
        /// <returns></returns>
        public OperationResult GetSql(int id, NameValueCollection inParameters = null)
        {
            var result = new OperationResult(ResultCode.Success);
            // Both lookup overloads report NotFound with a message when nothing matches. Otherwise
            // InjectFrom copies matching properties onto a DataSourceViewModel and the view-model
            // overload does the rest.
            var dataSource = DataSourceManager.GetDataSourceById(id);

            if (dataSource == null)
            {
                result.ResultCode = ResultCode.NotFound;
                result.Text = "Veri kaynağı bulunamadı";
                return result;
            }

            var dataSourceViewModel = new DataSourceViewModel();
            dataSourceViewModel.InjectFrom(dataSource);

            return GetSql(dataSourceViewModel, inParameters);
        }

        /// <summary>
        /// Json parse DataSource entity to SqlParams object 
        /// </summary>
        /// <param name="key">Datasource Key</param>
        /// <param name="inParameters"></param>
        /// <returns></returns>
        public OperationResult GetSql(String key, NameValueCollection inParameters = null)
        {
            var result = new OperationResult(ResultCode.Success);
            // Same flow as the id overload, keyed by the data source key.
            var dataSource = DataSourceManager.GetDataSourceByKey(key);

            if (dataSource == null)
            {
                result.ResultCode = ResultCode.NotFound;
                result.Text = "Veri kaynağı bulunamadı";
                return result;
            }

            var dataSourceViewModel = new DataSourceViewModel();
            dataSourceViewModel.InjectFrom(dataSource);

            return GetSql(dataSourceViewModel, inParameters);
        }

        private OperationResult GetSelect()
        {
            // Normalization must run before any fragment is built, because the field, join, where
            // and order builders read the table names, aliases, ON clauses and sort columns it
            // rewrites. A failure returns its result without setting any SQL.
            var op = InitSelectDefaultValue();

            if (op.ResultCode != ResultCode.Success)
            {
                return op;
            }

            String selectFields = GetSelectFields();

            SqlBuilder selectJoins = GetSelectJoin();
            // GetWhere also fills SqlParams.NameValues with the filter parameters as a side
            // effect.
            String where = GetWhere();
            String selectOrderbys = GetSelectOrder();

            String distinct = null;
            if (JSonObject.Distinct)
            {
                distinct = "DISTINCT ";
            }

            // A Limit of 0 is written back as 1000, and -1 drops TOP entirely; for example, Limit
            // 25 yields " TOP 25 ".
            if (JSonObject.Limit == 0)
            {
                JSonObject.Limit = 1000;
            }

            String limit = JSonObject.Limit == -1 ? null : String.Format(" TOP {0} ", JSonObject.Limit);

            String count = "COUNT(1) OVER () TotalRow, ";

            // Requesting Count adds a windowed TotalRow column and clears Paging, so a counted
            // query is never paged.
            if (JSonObject.Count)
            {
                JSonObject.Paging = null;
            }
            else
            {
                count = string.Empty;
            }

            // Paged queries wrap the numbered rows in a CTE and keep one page of PageRow values.
            // GetSelectFieldsForCte supplies PageRow and TotalRow, except in the list-table
            // branch, where GetSelectFieldsForTemp adds them.
            if (JSonObject.Paging != null)
            {
                var selectFieldsForCte = GetSelectFieldsForCte();
                var selectFieldsForSq = GetSelectFieldsForSQ();
                SqlBuilder sqlBuilder;

                if (IsRunningSite)
                {
                    sqlBuilder = SQL.WITH("CTE AS ( ")
                                    .SELECT(distinct)
                                    .Append(selectFieldsForCte)
                                    .Append(selectJoins)
                                    .WHERE()
                                    ._If(!String.IsNullOrWhiteSpace(where), where)
                                    .Append(" ) ");
                }
                else if (IsListTable)
                {
                    // For preview list tables, the inner TEMP query numbers rows per ContentId
                    // into PartRow, and the CTE keeps only PartRow 1, the highest Id per
                    // ContentId, before numbering those rows into PageRow. The ")" inside the
                    // PartRow condition closes the "CTE AS (" opened by WITH; the other two
                    // branches close it with Append(" ) ").
                    var selectFieldsForTemp = GetSelectFieldsForTemp();

                    sqlBuilder = SQL.WITH("CTE AS ( ")
                                    .SELECT(selectFieldsForTemp)
                                    .FROM(SQL.SELECT(distinct)
                                            .Append(selectFieldsForCte)
                                            .Append(selectJoins)
                                            .WHERE()
                                            ._If(!String.IsNullOrWhiteSpace(where), where), "TEMP")
                                    .WHERE("PartRow = 1)");
                }
                else
                {
                    sqlBuilder = SQL.WITH("CTE AS ( ")
                                    .SELECT(distinct)
                                    .Append(selectFieldsForCte)
                                    .Append(selectJoins)
                                    .WHERE()
                                    ._If(!String.IsNullOrWhiteSpace(where), where)
                                    .Append(" ) ");
                }

                // PageIndex is resolved through InParameters and parsed as an integer, so a
                // non-numeric value throws and GetSql reports Error. For example, PageIndex "3"
                // with PageItems 20 keeps PageRow > 40 and <= 60, that is rows 41 to 60. TOP still
                // applies on top of this window.
                sqlBuilder.Append(SQL.SELECT("")
                                    .Append(limit)
                                    .Append(selectFieldsForSq)
                                    .FROM("CTE").Append(" AS SQ")
                                    .WHERE(("PageRow >" + ((int.Parse(JSonObject.Paging.PageIndex.ToValue(InParameters))) - 1) * (JSonObject.Paging.PageItems)))
                                    .WHERE("PageRow <=" + ((int.Parse(JSonObject.Paging.PageIndex.ToValue(InParameters))) * (JSonObject.Paging.PageItems))));

                SqlParams.SqlString = sqlBuilder.ToString();
            }
            else if (IsRunningSite)
            {
                // The running site reads tables directly, with TOP, the optional TotalRow column,
                // the plain fields and ORDER BY. _If adds the WHERE and ORDER BY bodies only when
                // their fragments are not blank.
                SqlParams.SqlString = SQL.SELECT(distinct)
                                         .Append(limit)
                                         .Append(count)
                                         .Append(selectFields)
                                         .Append(selectJoins)
                                         .WHERE()
                                         ._If(!String.IsNullOrWhiteSpace(where), where)
                                         .ORDER_BY()
                                         ._If(!String.IsNullOrWhiteSpace(selectOrderbys), selectOrderbys)
                                    .ToString();
            }
            else if (IsListTable)
            {
                // Unpaged preview of list tables keeps only the newest row per ContentId through
                // PartRow = 1, and applies neither TOP nor ORDER BY. The requested sort is used
                // only inside the PageRow numbering.
                var selectFieldsForTemp = GetSelectFieldsForTemp();
                var selectFieldsForCte = GetSelectFieldsForCte();
                SqlParams.SqlString = SQL.SELECT(selectFieldsForTemp)
                                         .FROM(SQL.SELECT(distinct)
                                                  .Append(count)
                                                  .Append(selectFieldsForCte)
                                                  .Append(selectJoins)
                                                  .WHERE()
                                                  ._If(!String.IsNullOrWhiteSpace(where), where)
                                             , "TEMP")
                                         .WHERE("PartRow = 1").ToString();
            }
            else
            {
                // GetSelectFieldsForCte adds a PartRow column here too; no condition on it is
                // applied in this branch.
                var selectFieldsForCte = GetSelectFieldsForCte();
                SqlParams.SqlString = SQL.SELECT(distinct)
                                         .Append(limit)
                                         .Append(selectFieldsForCte)
                                         .Append(selectJoins)
                                         .WHERE()
                                         ._If(!String.IsNullOrWhiteSpace(where), where)
                                         .ORDER_BY()
                                         ._If(!String.IsNullOrWhiteSpace(selectOrderbys), selectOrderbys)
                                        .ToString();
            }

            op.Entity = SqlParams;

            return op;
        }

        private OperationResult InitSelectDefaultValue()
        {
            var result = new OperationResult(ResultCode.Success);

            //Liste tablosu içinde parametrik data var mı
            var parametricListTable = false;
            // IsContainVariableList is set when any JSON list names a registered list table whose
            // ContainsVariable flag is set. The inner loop also strips brackets from JSON list
            // names in place, and the later steps see that change.
            foreach (var listTable in ListOfTable)
            {
                List list = null;
                foreach (var jsonList in JSonObject.Lists)
                {
                    jsonList.Name = jsonList.Name.Replace("[", "").Replace("]", "");
                    if (jsonList.Name.Trim(new char[] { ']', '[', ' ' }) == listTable.TableName)
                    {
                        list = jsonList;
                        break;
                    }
                }

                if (list != null && listTable.ContainsVariable)
                {
                    parametricListTable = true;
                    break;
                }
            }

            SqlParams.IsContainVariableList = parametricListTable;

            //Join sonrasında from ifadesi boş olmamalı 
            var from = JSonObject.Lists.Where(i => i.JoinType == JoinType.From).ToList();
            if (!from.Any())
            {
                result.ResultCode = ResultCode.Empty;
                result.Text = "From ifadesi eksik";
                return result;
            }

            //Join sonrası içinde 2'dne fazla olan ifadede on boş olmamalı
            if (from.Count() > 1)
            {
                // The first From list keeps its role; each further From list must carry an ON
                // condition and is turned into an INNER JOIN. For example, lists A and B both
                // marked From, with B.On "A.Id = B.AId", render as FROM A followed by INNER JOIN B
                // ON that condition.
                bool isFirst = true;
                foreach (var fromList in from)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        continue;
                    }
                    if (fromList.On.IsNull())
                    {
                        result.ResultCode = ResultCode.ObjectNull;
                        result.Text = "Join ifadesinde ilişkilendirme yok";
                        return result;
                    }

                    fromList.JoinType = JoinType.Inner;
                }
            }

            //Eğer Running sitede değilse Content tablosu için liveBundle kontrolü yapılmalıdır
            if (!IsRunningSite)
            {
                // Outside the running site, each list except Content gets its own inner-joined
                // Content alias (Content_1, Content_2 and so on), linked by LiveBundleGuid to that
                // list's BundleGuid, plus a filter requiring the alias's IsDeleted to be 0. The
                // new lists are collected separately and added after the loop, because adding to
                // Lists while enumerating it throws.
                int i = 1;
                var contentWhere = new List<List>();
                foreach (var list in JSonObject.Lists)
                {
                    if (list.Name == "Content") continue;

                    string newName = "Content_" + i;

                    var nameLiveBundleGuid = newName + ".LiveBundleGuid =" + list.Name + ".BundleGuid";
                    var nameIsDeleted = newName + ".IsDeleted";

                    contentWhere.Add(new List("Content", JoinType.Inner, nameLiveBundleGuid, newName));
                    JSonObject.Filters.Add(new Filter(nameIsDeleted, "=", "0"));

                    i++;
                }
                JSonObject.Lists.AddRange(contentWhere);
            }

            //JSonObject içindeki tablolar aslında tekil isimler var çünkü history sqli çalıştırılacağı zaman listexTable isimleri setlemek gerekiyor
            foreach (var list in JSonObject.Lists)
            {
                // GetTableName may add the History suffix and brackets; in preview, Article
                // becomes [ArticleHistory] when it is a registered list table. A missing ShortName
                // falls back to this rewritten name, so the alias matches the names written into
                // the ON clauses.
                list.Name = GetTableName(list.Name);

                //Çünkü listemiz çoğul gelebiliyor hata buradan giriyor
                if (list.ShortName.IsNull())
                {
                    list.ShortName = list.Name;
                }

                //On tablo isimlerinde de tekil isim olacak şekilde düzelstirilmeli
                if (list.JoinType != JoinType.From)
                {
                    // ON text is split on the literal, case-sensitive AND. Each non-blank part,
                    // after parameter resolution, must contain an equals sign because both sides
                    // are read, and each side is rewritten to [table].[column]. In preview,
                    // "Content_1.LiveBundleGuid =Article.BundleGuid" becomes
                    // "[Content_1].[LiveBundleGuid]=[ArticleHistory].[BundleGuid]" when Article is
                    // a list table; the final TrimLast(5) removes the trailing " AND ".
                    string[] onValues = list.On.Split(new string[] { "AND" }, StringSplitOptions.None);
                    StringBuilder newOnValues = new StringBuilder();
                    foreach (string onValue in onValues)
                    {
                        if (!string.IsNullOrWhiteSpace(onValue))
                        {
                            string[] onParts = onValue.ToValue(InParameters).Split('=');
                            var splitOnValue = onParts.Select(i => i.Trim()).ToArray();
                            string part1 = GetTableName(splitOnValue[0]) + "." + GetColumnName(splitOnValue[0]);
                            string part2 = GetTableName(splitOnValue[1]) + "." + GetColumnName(splitOnValue[1]);

                            newOnValues.Append(part1);
                            newOnValues.Append("=");
                            newOnValues.Append(part2);
                            newOnValues.Append(" AND ");
                        }
                    }
                    list.On = newOnValues.TrimLast(5).ToString();
                }
            }


            //Sorting içinde tablo ismi yoksa liste içinde bulunmalı 
            foreach (var sort in JSonObject.Sorting)
            {
                // A sort column without a table prefix is attached to the first From list, so
                // "Title" becomes "[Article].Title"; GetColumnName leaves unqualified names
                // unbracketed.
                var tableNameForColumn = GetTableNameForColumn(sort.Column);

                if (tableNameForColumn.IsNull())
                {
                    tableNameForColumn = from.First().Name;
                }

                sort.Column = tableNameForColumn + "." + GetColumnName(sort.Column);
            }

            //Columns içinde hiç column yok ise kullanılan liste içindeki columnlar yazılmalı
            //Increament Update işlemlerini icranmak için
            //Example : Isnull((Select vc.Value from ViewCounter AS vc WITH(NOLOCK) WHERE vc.ContentGuidDesc = C.NewLastActiveVersionBundle.ContentGuidDesc), 0) AS ViewCount
            //Yukarıdaki örnekte NewLast... işlemlerini yapabilmek için columnlara ihtiyaç duyuyoruz
            if (!JSonObject.Columns.Any())
            {
                // When no columns were requested, every column of every list except Content is
                // listed from GetColumnNameByTableName, using the already rewritten table name
                // without brackets (for example ArticleHistory.Title). Each gets a blank alias
                // that the next loop fills.
                foreach (var list in JSonObject.Lists)
                {
                    var tableName = list.Name;
                    tableName = tableName.Replace("[", "");
                    tableName = tableName.Replace("]", "");
                    tableName = tableName.Trim();

                    if (tableName == "Content") continue;

                    var columnsByTableName = DataSourceManager.GetColumnNameByTableName(tableName);

                    foreach (var col in columnsByTableName)
                    {
                        var item = tableName + "." + col;
                        JSonObject.Columns.Add(new Column(item, ""));
                    }
                }
            }

            //Columns içindeki value mutlaka parametrik olmalı
            //Parametrik olmadığı zaman base64 encode edilmeli
            foreach (var column in JSonObject.Columns)
            {
                // Column names are resolved through InParameters before being qualified. In the
                // ERROR case it is the original text, not the resolved one, that ends up quoted.
                var columnVal = column.Name.ToValue(InParameters);

                //dışarıdan parametre geldi ise mutlaka parametre olarak kullanılmalı
                var columnName = GetColumnName(columnVal);

                if (columnName.IsNull())
                {
                    // When no column name can be derived, the raw name is emitted as a quoted
                    // string literal aliased ERROR instead of a column reference.
                    column.Name = "'" + column.Name + "'";
                    column.As = "ERROR";
                }
                else
                {
                    column.Name = GetTableAndColumnName(columnVal);
                }

                //Eğer as değerlerininin , ortalaması var mı yok ise ne yapması gerekiyor onu bulunuyor
                if (column.As.IsNull())
                {
                    // A blank alias becomes the bare column name, unless some column's alias
                    // already equals it; then GetAlians gives a table-qualified alias. For
                    // example, A.Title first gets [Title], and B.Title then finds [Title] taken
                    // and becomes [B_Title].
                    if (JSonObject.Columns.Where(i => i.As.ToValue(InParameters) == columnName).Any())
                    {
                        column.As = GetAlians(columnVal);
                    }
                    else //As değerleri farklı tablolardan geliyor ise hepsini farklı isimlendir
                    {
                        column.As = columnName;
                    }
                }
            }

            //İçerik datalarının hepsine ID mutlaka gelmeli 
            //Eğer preview ise first Listte tablo olayı parent olduğu için history tabloya eklenmez
            if (!IsRunningSite)
            {
                // Preview output needs a column aliased [Id], because the list-table SQL numbers
                // and counts rows by [TEMP].[Id]. When none exists, the first From table's Id is
                // added, for example [ArticleHistory].[Id] AS [Id].
                var firstFrom = JSonObject.Lists.First(i => i.JoinType == JoinType.From);
                var id = firstFrom.Name + ".[Id]";
                if (JSonObject.Columns.Count(i => i.As == "[Id]") <= 0)
                {
                    JSonObject.Columns.Add(new Column(id, "[Id]"));
                }
            }

            //Filters içindeki tüm kolumları kontrol edilmeli tablo name girilirmiş mi formata uygunmu
            foreach (var filter in JSonObject.Filters)
            {
                // Filter columns are qualified the same way as select columns, and a blank
                // resolved criteria falls back to "=".
                filter.Column = GetTableAndColumnName(filter.Column);

                //Eğer criteria null bırakıyor ise default olarak inner equallar editlenleri getirmek için equals istenmelidir
                if (filter.Criteria.ToValue(InParameters).IsNull())
                {
                    filter.Criteria = "=";
                }
            }

            //DataSource Parametreleri içinde dışarıdan data gelmemiş ise onlara default parametre basılmalıdır
            foreach (var dsParameter in DataSourceParameters)
            {
                // Only parameters still missing from InParameters get their DefaultValue. This
                // runs after the columns and ON clauses were resolved, so defaults reach GetWhere
                // and PageIndex but not those earlier resolutions.
                if (InParameters[dsParameter.Name].IsNull())
                {
                    InParameters.Add(dsParameter.Name, dsParameter.DefaultValue);
                }
            }

            return result;
        }

        private SqlBuilder GetSelectJoin()
        {
            // Lists are rendered in their stored order, which is why the Content joins added
            // during normalization come last. From becomes FROM, Left becomes LEFT JOIN, and Inner
            // or any other type becomes INNER JOIN, each with WITH (NOLOCK) and the ShortName
            // alias.
            var result = new SqlBuilder();
            foreach (var list in JSonObject.Lists)
            {
                switch (list.JoinType)
                {
                    case JoinType.Inner:
                        result.INNER_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName, list.On));
                        break;
                    case JoinType.Left:
                        result.LEFT_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName, list.On));
                        break;
                    case JoinType.From:
                        result.FROM(string.Format(" {0} AS {1} WITH (NOLOCK) ", list.Name, list.ShortName));
                        break;
                    default:
                        result.INNER_JOIN(string.Format("{0} AS {1} WITH (NOLOCK) ON {2} ", list.Name, list.ShortName, list.On));
                        break;
                }
            }

            return result;
        }


        private String GetWhere()
        {
            // No filters yields null rather than an empty string, and callers use that to leave
            // out WHERE entirely.
            if (JSonObject.Filters.Count == 0) return null;

            var where = new StringBuilder();

            foreach (var f in JSonObject.Filters)
            {
                //filterin değeri üretildi
                var value = f.Value.ToValue(InParameters);

                //Parametrik kriter yalnızca bilinen operatörlerden biri olabilir
                var criteria = f.Criteria.ToValue(InParameters);
                // This check runs before any SQL is written for the filter; GetSql catches the
                // McmsException and reports it as Error.
                if (f.Criteria.IsParmetric(InParameters) && !Criterias.Contains(criteria))
                {
                    throw new McmsException("Geçersiz filtre kriteri");
                }

                // A null resolved value never becomes a parameter: criteria "<>" yields IS NOT
                // NULL, and any other criteria, including "=" or ">", yields IS NULL.
                if (value == null)
                {
                    if (criteria == "<>")
                    {
                        //Value değeri null ise is notnull yazılmalı
                        where.Append(f.Column.ToColumnName(InParameters));
                        where.Append(" IS NOT NULL");
                    }
                    else
                    {
                        //Value değeri null ise is null yazılmalı
                        where.Append(f.Column.ToColumnName(InParameters));
                        where.Append(" ");
                        where.Append(" IS ");
                        where.Append(" ");
                        where.Append("NULL");
                    }
                }
                else
                {
                    if (!IsRunningSite) //Preview ise tablo isimleri tekilname ile değiştirilmeli
                    {
                        //filterin columnu düzeltiliyor
                        var column = GetTableAndColumnName(f.Column.ToColumnName(InParameters));
                        f.Column = column;
                    }

                    switch (criteria)
                    {
                        //Case Between OR IN
                        case "IN":
                            // Each comma-separated piece gets its own placeholder. Value "1,2,3"
                            // on column [T].[Id] produces [T].[Id] IN (...) with three names, each
                            // "@T_Id" plus a random suffix unless the piece itself is parametric,
                            // and three NameValues.
                            var values = f.Value.ToValue(InParameters).Split(',');
                            where.Append(f.Column.ToColumnName(InParameters));
                            where.Append(" ");
                            where.Append(criteria);
                            where.Append(" ");
                            where.Append("(");

                            foreach (var val in values)
                            {
                                //Her değer kendi parametresini almalı, parametrik kolonun adı ortak olduğu için $ kaldırılıyor
                                var paramName = GetParamName(f.Column.Replace("$", ""), val);
                                where.Append(paramName);
                                where.Append(",");

                                // A name already present in NameValues is not added again, so a
                                // parametric name shared by several filters keeps the first value
                                // added.
                                if (SqlParams.NameValues.All(i => i.Name != paramName))
                                {
                                    SqlParams.NameValues.Add(new NameValue(paramName, val));
                                }
                            }
                            where.TrimLast(1); //Gereksiz olan virgülü kaldırıyoruz
                            where.Append(")");
                            break;
                        // GetParamName receives the unresolved Value, so a parametric value
                        // contributes its own name minus $, while the NameValue carries the
                        // resolved value.
                        default:
                            //Base fitler
                            var paramNameDef = GetParamName(f.Column, f.Value);
                            where.Append(f.Column.ToColumnName(InParameters));
                            where.Append(" ");
                            where.Append(criteria);
                            where.Append(" ");
                            where.Append(paramNameDef);
                            if (SqlParams.NameValues.All(i => i.Name != paramNameDef))
                            {
                                SqlParams.NameValues.Add(new NameValue(paramNameDef, value.ToString()));
                            }

                            break;
                    }
                }

                where.Append(" AND ");
            }

            // Each filter is followed by " AND ", and the last one is cut off here.
            return where.TrimLast(" AND ".Length).ToString();
        }

        public String GetAlians(String columnFullName)
        {
            // Brackets are dropped and dots become underscores before rebracketing, so
            // "[Article].[Title]" gives "[Article_Title]". Outside the running site every
            // "History" is then removed, turning "[ArticleHistory].[Title]" into
            // "[Article_Title]".
            String alias = columnFullName.Replace("[", "");

            alias = alias.Replace("]", "");
            alias = alias.Replace('.', '_');
            alias = "[" + alias + "]";

            if (!IsRunningSite)
            {
                alias = alias.Replace(TableExtensionName, "");
            }
            return alias;
        }

        public String GetTableAndColumnName(String columnFullName)
        {
            // "Article.Title" becomes "[Article].[Title]", or "[ArticleHistory].[Title]" for a
            // list table in preview; an unqualified "Title" comes back unchanged.
            String column = GetColumnName(columnFullName);
            String table = GetTableNameForColumn(columnFullName);

            String result;

            if (table.IsNull())
            {
                result = column;
            }
            else
            {
                result = table + "." + column;
            }

            return result;
        }

        public bool HasListTable(string tableName)
        {
            // The comparison is case-insensitive, and each call reads ListOfTable again.
            return ListOfTable.Select(i => i.TableName.ToLower()).ToList().Contains(tableName.ToLower());
        }

        /// <summary>
        /// Liste içinde kullanılan tablo name var mı kontrol ediliyor
        /// </summary>
        public bool IsListTable
        {
            get
            {
                // True when any JSON list name, lowercased and stripped of outer brackets and
                // spaces, is a registered list table or contains "history". It is evaluated on
                // each read, so after normalization renames tables to their History form, the
                // second test alone matches them.
                var listTableNames = ListOfTable.Select(i => i.TableName.ToLower()).ToList();

                var isListTable = false;
                foreach (var list in JSonObject.Lists)
                {
                    var listTableName = list.Name.ToLower().Trim(new char[] { ']', '[', ' ' });
                    if (listTableNames.Contains(listTableName) || listTableName.Contains(TableExtensionName.ToLower()))
                    {
                        isListTable = true;
                        break;
                    }
                }

                return isListTable;
            }
        }

        #region SQL Formatter Methods

        private static String GetColumnName(String columnFullName)
        {
            // Everything after the first dot is the column, bracketed unless it already contains
            // both brackets: "T.Title" and "T.[Title]" give "[Title]", and "a.b.c" gives "[b.c]".
            // A name with no dot, or one starting with a dot, is returned as given.
            int idx = columnFullName.IndexOf('.');
            if (idx <= 0) return columnFullName;
            String result = columnFullName.Substring(idx + 1, columnFullName.Length - 1 - idx);
            if (!result.Contains("[") || !result.Contains("]"))
            {
                result = "[" + result + "]";
            }
            return result;
        }

        private String GetTableName(String columnFullName)
        {
            // For a dotted name, the part before the first dot is the table. Without a dot, a
            // space separates table from alias: "Article a" returns CreateTableName("Article")
            // plus " AS  a", with two spaces because the alias keeps its leading space. Otherwise
            // the whole string is the table.
            int idx = columnFullName.IndexOf('.');
            if (idx <= 0)
            {
                idx = columnFullName.IndexOf(' ');
                if (idx > 0)
                {
                    var tableAlias = columnFullName.Substring(idx, columnFullName.Length - idx);
                    tableAlias = " AS " + tableAlias;

                    return CreateTableName(columnFullName.Substring(0, idx)) + tableAlias;
                }
            }

            if (idx <= 0)
            {
                idx = columnFullName.Length;
            }

            var tableName = columnFullName.Substring(0, idx);

            //Running sitede İlşkilerin çok tikel kalmasına gerek yok
            return CreateTableName(tableName);
        }

        private String GetTableNameForColumn(String columnFullName)
        {
            var idx = columnFullName.IndexOf('.');
            // Returns null for an unqualified name, which GetTableAndColumnName and the sort step
            // read as no table given.
            if (idx <= 0) return null;

            var tableName = columnFullName.Substring(0, idx);

            return CreateTableName(tableName);
        }

        private String CreateTableName(String tableName)
        {
            // Outside the running site, the name is trimmed of brackets and spaces. It gets the
            // History suffix if it is a registered list table and does not already contain
            // "History" (a case-sensitive test). It is then bracketed unless it has both brackets,
            // so "[Article]" becomes "[ArticleHistory]" in preview and stays "[Article]" on the
            // running site.
            if (!IsRunningSite) //Running Site olmayan yerlerde tablo isimleri tekilname pathethi yapılmalı
            {
                //Bazen Veritabanı ismi ile horde ediliyor bu kısmı database ismi olm,adan ilerleme durumunu kapsıyor
                tableName = tableName.Trim(new char[] { ']', '[', ' ' });

                if (HasListTable(tableName) && !tableName.Contains(TableExtensionName))
                {
                    tableName += TableExtensionName;
                }
            }

            if (!tableName.Contains("[") || !tableName.Contains("]"))
            {
                tableName = "[" + tableName + "]";
            }
            return tableName;
        }

        private String GetSelectFields()
        {
            // Produces "name AS alias" pairs joined by commas. Aliases must already be set, which
            // InitSelectDefaultValue ensures for select queries.
            var select = new StringBuilder();
            foreach (var column in JSonObject.Columns)
            {
                select.Append(column.Name);
                select.Append(" AS ");
                select.Append(column.As);
                select.Append(',');
            }
            var result = select.TrimLast(1).ToString();

            return result;
        }

        private String GetSelectFieldsForSQ()
        {
            // The outer paged query re-selects every alias from SQ and adds TotalRow and PageRow,
            // so the CTE must expose those two names.
            var select = new StringBuilder();
            foreach (var column in JSonObject.Columns)
            {
                select.Append(" [SQ].");
                select.Append(column.As);
                select.Append(" AS ");
                select.Append(column.As);
                select.Append(',');
            }
            select.Append("[SQ].[TotalRow] AS [TotalRow],");
            select.Append("[SQ].[PageRow] AS [PageRow]");

            var result = select.ToString();

            return result;
        }

        private String GetSelectFieldsForTemp()
        {
            // Re-projects aliases from TEMP, then numbers rows into PageRow by the TEMP-scoped
            // sort, or by [TEMP].[Id] ascending. It also counts [TEMP].[Id] over the whole set
            // into TotalRow, so both depend on a column aliased [Id].
            string orderByTemp = GetSelectTempOrder();

            var select = new StringBuilder();
            foreach (var column in JSonObject.Columns)
            {
                select.Append(" [TEMP].");
                select.Append(column.As);
                select.Append(" AS ");
                select.Append(column.As);
                select.Append(',');
            }

            select.Append(" ROW_NUMBER() OVER(ORDER BY ");
            if (string.IsNullOrWhiteSpace(orderByTemp))
            {
                select.Append("[TEMP].[Id]");
                select.Append(" ASC ");
            }
            else
            {
                select.Append(orderByTemp);
            }
            select.Append(") PageRow, ");

            //We need to count all row first
            select.Append("COUNT([TEMP].[Id]) OVER () TotalRow ");

            var result = select.ToString();

            return result;
        }

        private String GetSelectFieldsForCte()
        {
            // On the running site, or in paged preview of non-list tables, PageRow (by the
            // requested order, else the From table's Id descending) and TotalRow are prepended. In
            // paged preview of list tables, and in any unpaged preview, a PartRow column numbers
            // rows per ContentId instead, so the running site never gets PartRow.
            var orderBy = GetSelectOrder();
            var from = JSonObject.Lists.First(i => i.JoinType == JoinType.From);

            var select = new StringBuilder();

            //Eğer runningSite de ise contenLiveBundleGuid join ile halledildiği için gerek kalmıyor
            if (IsRunningSite || (JSonObject.Paging != null && !IsListTable))
            {
                select.Append(" ROW_NUMBER() OVER(ORDER BY ");
                if (string.IsNullOrWhiteSpace(orderBy))
                {
                    select.Append(from.Name);
                    select.Append(".[Id]");
                    select.Append(" DESC ");
                }
                else
                {
                    select.Append(orderBy);
                }
                select.Append(") PageRow, ");


                //We need to count all row first
                select.Append("COUNT( ");
                select.Append(from.Name);
                select.Append(".[Id]) OVER () TotalRow, ");
            }
            else
            {
                //Eğer paging yok ise kayıtlardna ContentId' ye göre en sonuncusu alınmalı
                if (JSonObject.Paging != null)
                {
                    if (IsListTable)
                    {
                        // For rows of ContentId 7 with Id 10, 12 and 15, Id 15 gets PartRow 1,
                        // which is the row a PartRow = 1 condition keeps.
                        select.Append("ROW_NUMBER() OVER (PARTITION BY ");
                        select.Append(from.Name);
                        select.Append(".[ContentId]");
                        select.Append("ORDER BY ");
                        select.Append(from.Name);
                        select.Append(".[Id]");
                        select.Append(" DESC ");
                        select.Append(") PartRow, ");
                    }
                }
                else
                {
                    select.Append("ROW_NUMBER() OVER (PARTITION BY ");
                    select.Append(from.Name);
                    select.Append(".[ContentId]");
                    select.Append("ORDER BY ");
                    select.Append(from.Name);
                    select.Append(".[Id]");
                    select.Append(" DESC ");
                    select.Append(") PartRow, ");
                }
            }

            select.Append(GetSelectFields());

            var result = select.ToString();

            return result;
        }

        private String GetSelectOrder()
        {
            var orderByLine = new StringBuilder();


            // Descending sorts are emitted first and ascending or None sorts after them, whatever
            // their original order. Sorts A Desc, B Asc, C None, D Desc give " A DESC, D DESC, B,
            // C ASC", where only the last key carries ASC and the others use the ascending
            // default. No sorts give an empty string.
            var descOrders = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Desc).ToList();
            if (descOrders.Any())
            {
                foreach (var desc in descOrders)
                {
                    orderByLine.Append(" ");
                    orderByLine.Append(desc.Column);
                    orderByLine.Append(" DESC,");
                }
                orderByLine = orderByLine.Remove(orderByLine.Length - 1, 1);
            }

            var ascOrders = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Asc || i.Direction == SortDirection.None).ToList();
            if (ascOrders.Any())
            {
                if (descOrders.Count() != 0) orderByLine.Append(',');

                foreach (var asc in ascOrders)
                {
                    orderByLine.Append(" ");
                    orderByLine.Append(asc.Column);
                    orderByLine.Append(",");
                }
                orderByLine = orderByLine.Remove(orderByLine.Length - 1, 1);
                orderByLine.Append(" ASC");
            }

            return orderByLine.ToString();
        }

        private String GetSelectTempOrder()
        {
            var orderByLine = new StringBuilder();

            // Same grouping as GetSelectOrder, but each column is rebuilt as [TEMP]. plus its
            // column part, so it resolves against the TEMP derived table.
            var descOrders = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Desc).ToList();
            if (descOrders.Any())
            {
                foreach (var desc in descOrders)
                {
                    orderByLine.Append(" ");
                    orderByLine.Append("[TEMP].");
                    orderByLine.Append(GetColumnName(desc.Column));
                    orderByLine.Append(" DESC,");
                }
                orderByLine = orderByLine.Remove(orderByLine.Length - 1, 1);
            }

            var ascOrders = JSonObject.Sorting.Where(i => i.Direction == SortDirection.Asc || i.Direction == SortDirection.None).ToList();
            if (ascOrders.Any())
            {
                if (descOrders.Count() != 0) orderByLine.Append(',');

                foreach (var asc in ascOrders)
                {
                    orderByLine.Append(" ");
                    orderByLine.Append("[TEMP].");
                    orderByLine.Append(GetColumnName(asc.Column));
                    orderByLine.Append(",");
                }
                orderByLine = orderByLine.Remove(orderByLine.Length - 1, 1);
                orderByLine.Append(" ASC");
            }

            return orderByLine.ToString();
        }

        #endregion

        #endregion

        #region CRUD

        private OperationResult GetUpdate()
        {
            var result = new OperationResult(ResultCode.Success);
            // An update needs a From list and at least one column; otherwise it returns Empty with
            // no SQL. The table name is used as stored, since the select normalization does not
            // run for updates.
            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.From);

            if (from == null || JSonObject.Columns.Count == 0)
            {
                result.ResultCode = ResultCode.Empty;
                return result;
            }

            var updateSet = new StringBuilder();
            foreach (var column in JSonObject.Columns)
            {
                // Each SET target is the resolved column name with any ] doubled inside brackets
                // ("a]b" becomes "[a]]b]"). It is bound to a GetParamName placeholder carrying the
                // resolved value, and unlike GetWhere, no duplicate-name check is made.
                var value = column.Value.ToValue(InParameters);
                var param = GetParamName(column.Name, column.Value);

                updateSet.Append("[");
                updateSet.Append(column.Name.ToValue(InParameters).Replace("]", "]]"));
                updateSet.Append("]");
                updateSet.Append("=");
                updateSet.Append(param);
                SqlParams.NameValues.Add(new NameValue(param, value));
                updateSet.Append(",");
            }

            var columnText = updateSet.TrimLast(1).ToString();
            // Without filters, GetWhere returns null, no WHERE clause is added and the UPDATE
            // covers every row of the table.
            var where = GetWhere();

            SqlBuilder sqlBuilder = SQL.UPDATE(from.Name)
                                       .SET(columnText);

            if (where.IsNotNull())
            {
                sqlBuilder = sqlBuilder.WHERE(where);
            }

            SqlParams.SqlString = sqlBuilder.ToString();
            result.Entity = SqlParams;

            return result;
        }

        private string GetUpdateWhere()
        {
            var whereBuilder = new StringBuilder();

            foreach (var filter in JSonObject.Filters)
            {
                var val = InParameters[filter.Column];
                if (val == null)
                {
                    whereBuilder.Append("NULL");
                }
                else
                {
                    whereBuilder.Append(filter.Column);
                    whereBuilder.Append("=");
                    whereBuilder.Append("@");
                    whereBuilder.Append(filter.Column);
                    SqlParams.NameValues.Add(new NameValue("@" + filter.Column, val));
                }

                whereBuilder.Append(" AND");
            }


            var value = whereBuilder.ToString().TrimEnd(" AND".ToArray());
            return value;
        }

        private OperationResult GetDelete()
        {
            var result = new OperationResult(ResultCode.Success);
            // Same From rule as the update; the DELETE likewise has no WHERE clause when there are
            // no filters.
            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.From);

            if (from == null)
            {
                result.ResultCode = ResultCode.Empty;
                return result;
            }

            var where = GetWhere();

            var sqlBuilder = SQL.DELETE_FROM(from.Name);

            if (where.IsNotNull())
            {
                sqlBuilder = sqlBuilder.WHERE(where);
            }

            SqlParams.SqlString = sqlBuilder.ToString();
            result.Entity = SqlParams;

            return result;
        }

        private OperationResult GetInsert()
        {
            var result = new OperationResult(ResultCode.Success);
            var from = JSonObject.Lists.FirstOrDefault(i => i.JoinType == JoinType.From);

            if (from == null)
            {
                result.ResultCode = ResultCode.Empty;
                return result;
            }

            // Column names are taken as stored, without parameter resolution or escaping (for
            // example Article([Title],[Body])), and TrimLast drops the trailing comma.
            var tableName = new StringBuilder();
            tableName.Append(from.Name);
            tableName.Append("(");

            foreach (var column in JSonObject.Columns)
            {
                tableName.Append("[");
                tableName.Append(column.Name);
                tableName.Append("]");
                tableName.Append(",");
            }
            tableName.TrimLast(1);
            tableName.Append(")");

            // values holds the parameter names in column order. They are formatted into the text
            // built by INSERT_INTO and VALUES, so the statement refers to the @ names while the
            // resolved values travel in NameValues.
            var values = new List<object>();
            foreach (var column in JSonObject.Columns)
            {
                var value = column.Value.ToValue(InParameters);
                var param = GetParamName(column.Name, column.Value);
                values.Add(param);
                SqlParams.NameValues.Add(new NameValue(param, value));
            }

            //TableName -- (c1,c2,c3,c4) 
            //Values -- (v1,v2,v3,v4)

            SqlParams.SqlString = string.Format(SQL.INSERT_INTO(tableName.ToString()).VALUES(values.ToArray()).ToString(), values.ToArray());
            result.Entity = SqlParams;
            return result;
        }
        #endregion
    }
}
