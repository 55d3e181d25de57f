/*
 * Runs saved data source definitions and ad-hoc JSON query objects against the database and shapes
 * their results. A definition is loaded by key or id through DataSourceBSO. Its Query text is
 * deserialized into a JSonObject, and SqlGenerator turns that into a SqlParam. The SqlParam is run
 * as a query for Select actions and as a command otherwise, while list tables go through
 * ListWorkflowIntegration instead. Every read path funnels into the object overload of
 * GetDataSourceResult, whose first result table the CSV, JSON and compressed XML exporters format.
 * The other members are thin wrappers that open and dispose their own BSO on each call.
 */
using System.Collections.Specialized;
using System.Linq.Expressions;
using MCMS.Common;
using MCMS.Common.ControlTypes;
using MCMS.Common.Extension;
using MCMS.Common.Helper;
using Newtonsoft.Json;
using Omu.ValueInjecter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Migrations.Model;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MCMS.BOL;
using MCMS.Common.Exceptions;
using MCMS.Common.Json;
using MCMS.Common.Models.ViewModels;
using MCMS.Common.Result;
using System.Text.RegularExpressions;
using ResultType = MCMS.Common.Result.ResultType;
using MCMS.Common.Models.DbModels;
using System.Transactions;
#pragma warning disable 1591

namespace BLL.DataSourceManager
{
    /// <summary>
    /// Stateless static facade: no fields are kept between calls, so each call stands alone and
    /// gets its own BSO and SqlGenerator instances.
    /// </summary>
    public class DataSourceManager
    {

        /// <summary>
        /// Dinamik kolonlerde link oluşturma (list ve datasource manager ile)
        /// </summary>
        private static System.Data.DataTable AssistedLink(System.Data.DataTable dataTable)
        {
            // Builds a case-insensitive slug-to-value map from every lookup list and then rewrites
            // {{slug}} placeholders in all string cells of the table in place. It is only called
            // when the generated SqlParam reports IsContainVariableList.
            var allLists = ListManager.GetAllList();
            // Only lookup lists supply link targets. Each is queried for its Slug and Value
            // columns, read as Key and Value.
            var linkableList = allLists.Where(i => i.Type == (int)ListTypes.LookUp).ToList();
            // With no lookup lists there is nothing to substitute, so the table is handed back
            // untouched and no per-list queries run.
            if (!linkableList.Any()) return dataTable;
            Dictionary<string, string> slugDic = new Dictionary<string, string>();
            foreach (var list in linkableList)
            {
                // Each list is read through the JSonObject overload of GetDataSourceResult, which
                // re-enters this class; a failed read for one list is skipped silently rather than
                // aborting the whole substitution.
                var link = GetDataSourceResult(new JSonObject
                {
                    Lists = { new List(list.TableName) },
                    Columns = { new Column(list.TableName+".Slug","[Key]"), new Column(list.TableName + ".Value", "Value") }
                });
                if (link.ResultCode == ResultCode.Successful)
                {
                    var links = link.Results[0].ToCollection<KeyValue>();
                    if (links.Any())
                    {
                        foreach (var item in links)
                        {
                            // Keys are lower-cased so that "{{About}}" and "{{about}}" resolve
                            // alike. If two lists share a slug, the first list read wins and later
                            // duplicates are ignored.
                            var normalizedKey = item.Key.ToLower();
                            if (!slugDic.ContainsKey(normalizedKey))
                                slugDic.Add(normalizedKey, item.Value);
                        }
                    }
                }
            }
            // If every list was empty or failed, the row scan below is skipped entirely.
            if (!slugDic.Any())
                return dataTable;
            // Matches a double-brace token of word characters, for example "{{Home}}", and
            // captures "Home" as group 1; text like "{Home}" or "{{my-page}}" does not match
            // because of the single brace or the hyphen.
            var regex = new Regex(@"\{{(\w+)\}}", RegexOptions.Compiled);
            foreach (DataRow row in dataTable.Rows)
            {
                // BeginEdit/EndEdit wrap the whole row so each rewritten cell is committed
                // together when the row's columns have all been visited.
                row.BeginEdit();
                foreach (System.Data.DataColumn column in dataTable.Columns)
                {
                    // Only string-typed columns are scanned; numeric, date and binary columns are
                    // never rewritten.
                    if (column.DataType == typeof(String))
                    {
                        // DBNull and blank cells are skipped; DBNull.ToString() yields an empty
                        // string, so such cells fail the whitespace test.
                        if (row[column] != null && !string.IsNullOrWhiteSpace(row[column].ToString()))
                        {
                            var result = regex.Replace(row[column].ToString(), match =>
                            {
                                var normalizedKey = match.Groups[1].Value.ToLower();
                                if (slugDic.ContainsKey(normalizedKey))
                                    return slugDic[normalizedKey];
                                // A slug with no matching entry is replaced by its own lower-cased
                                // name without braces, so "{{Missing}}" becomes "missing" in the
                                // output.
                                return normalizedKey;
                            });
                            row[column] = result;
                        }
                    }
                }
                row.EndEdit();
            }
            return dataTable;
        }


        /// <summary>
        /// Resolves the data source by key and returns its first result table serialized as XML
        /// with schema, GZip-compressed into a byte array. It returns null when the key is null,
        /// and throws with the result message when the query fails.
        /// </summary>
        public static byte[] OutputAsExcel(string key, NameValueCollection nameValueCollection)
        {
            if (key != null)
            {
                var data = GetDataSourceResult(key, nameValueCollection);
                if (data.ResultCode != ResultCode.Successful)
                    throw new Exception(data.ResultMessage);
                // Results holds exactly one table on the success path of GetDataSourceResult, so
                // First() is the query output.
                var table = data.Results.First();
                byte[] archiveData = null;
                if (table != null)
                {
                    var memoryStream = new MemoryStream();
                    // The GZip stream wraps the memory stream, so XML written to it is compressed
                    // before reaching memory.
                    var zipStream = new GZipStream(memoryStream, CompressionMode.Compress);
                    table.WriteXml(zipStream, XmlWriteMode.WriteSchema);
                    // The GZip stream must be closed before ToArray; closing flushes the final
                    // compressed block and footer, without which the bytes would be a truncated
                    // archive.
                    zipStream.Close();
                    archiveData = memoryStream.ToArray();
                    memoryStream.Close();
                }
                return archiveData;
            }
            return null;
        }

        /// <summary>
        /// Returns the first result table as a JSON array with one object per row keyed by trimmed
        /// column name. Unlike the CSV and XML exporters, it reports a failed query as a Failed
        /// OperationResult carrying the message instead of throwing.
        /// </summary>
        public static OperationResult OutputAsJson(DataSourceViewModel dataSource, NameValueCollection nameValueCollection, bool indent, string dateTimeFormat)
        {
            var result = new OperationResult(ResultType.Successful);
            // Compact output by default; indent switches to multi-line Newtonsoft formatting.
            var formatting = Formatting.None;
            var jsonOutPut = string.Empty;
            if (indent)
            {
                formatting = Formatting.Indented;
            }
            var data = GetDataSourceResult(dataSource, nameValueCollection);
            if (data.ResultCode != ResultCode.Successful)
            {
                result.ResultType = ResultType.Failed;
                result.Text = data.ResultMessage;
                return result;
            }
            // When the table is null, Entity ends up as the empty string rather than "[]".
            var table = data.Results.First();
            if (table != null)
            {
                if (table.Rows.Count > 0)
                {
                    result.Entity = jsonOutPut;
                }
                var rows = new List<Dictionary<string, object>>();
                Dictionary<string, object> row = null;
                foreach (DataRow dataRow in table.Rows)
                {
                    row = new Dictionary<string, object> { };
                    foreach (DataColumn column in table.Columns)
                    {
                        object value = dataRow[column];
                        // Binary cells are turned into a "mimeType*base64" string, for example a
                        // PNG becomes its detected MIME type, an asterisk, then the Base64
                        // payload; null binaries pass through unchanged.
                        if (column.DataType == typeof(byte[]) && value.IsNotNull())
                        {
                            var bytes = (byte[])value;
                            var mimeType = bytes.FindMimeFormByteArray();
                            value = (mimeType + "*" + Convert.ToBase64String(bytes));
                        }
                        // Column names are trimmed before becoming JSON keys; Dictionary.Add
                        // throws if two columns trim to the same name.
                        row.Add(column.ColumnName.Trim(), value);
                    }
                    rows.Add(row);
                }
                // Every DateTime value in the rows is written with the caller's dateTimeFormat
                // through IsoDateTimeConverter.
                jsonOutPut = JsonConvert.SerializeObject(rows, formatting, new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeFormat = dateTimeFormat });
            }
            result.Entity = jsonOutPut;
            return result;
        }

        /// <summary>
        /// Returns the first result table as delimited text with a header line, joining fields with
        /// the caller's separator. It returns the literal "Error" when the key is null and throws
        /// when the query fails.
        /// </summary>
        public static string OutputAsCsv(string key, string seperator, NameValueCollection nameValueCollection)
        {
            if (key != null)
            {
                var data = GetDataSourceResult(key, nameValueCollection);
                if (data.ResultCode != ResultCode.Successful)
                    throw new Exception(data.ResultMessage);
                var table = data.Results.First();
                var builder = new StringBuilder();
                var columns = new List<DataColumn>();
                foreach (DataColumn column in table.Columns.Cast<DataColumn>())
                {
                    // Binary columns are left out of the header and of every row.
                    if (column.DataType != typeof(byte[]))
                    {
                        columns.Add(column);
                    }
                }
                var columnNames = columns.Select(column => column.ColumnName);
                builder.AppendLine(string.Join(seperator, columnNames));
                foreach (DataRow dataRow in table.Rows)
                {
                    // Each field is the cell's ToString(), so DBNull becomes an empty field, and
                    // values are joined as-is with the separator.
                    var fields = columns.Select(column => dataRow[column].ToString());
                    builder.AppendLine(string.Join(seperator, fields));
                }
                return builder.ToString();
            }
            return "Error";
        }

        /// <summary>
        /// Fixed catalogue of user-facing data types and their numeric codes, rebuilt on every
        /// call; ConvertToTalnovioDataType looks codes up here by display name, so renaming an
        /// entry breaks that mapping.
        /// </summary>
        public static List<DataTypeViewModel> GetDataTypes()
        {
            List<DataTypeViewModel> list = new List<DataTypeViewModel>
            {
                new DataTypeViewModel
                {
                    DataTypeName = "Çok Satırlı Metin",
                    DataType = 8,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Tek Satırlı Metin",
                    DataType = 1,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Tarih",
                    DataType = 9,
                    Type = typeof (DateTime)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Tarih ve Saat",
                    DataType = 22,
                    Type = typeof (DateTime)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Parola",
                    DataType = 17,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Ondalıklı",
                    DataType = 19,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Tam Sayı",
                    DataType = 21,
                    Type = typeof (int)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Saat",
                    DataType = 23,
                    Type = typeof (DateTime)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Kısa HTML",
                    DataType = 24,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Uzun HTML",
                    DataType = 3,
                    Type = typeof (string)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Evet/Hayır",
                    DataType = 25,
                    Type = typeof (bool)
                },
                new DataTypeViewModel
                {
                    DataTypeName = "Dosya",
                    DataType = 26,
                    Type = typeof (string)
                }
            };
            return list;
        }

        /// <summary>
        /// Returns the raw parameter entities stored for a data source; GetDataSourceResult(int)
        /// uses their DefaultValue as the argument values.
        /// </summary>
        public static List<DataSourceParameter> GetDataSourceParametersByDataSourceId(int dataSourceId)
        {
            using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
                return bso.GetList(i => i.DataSourceId == dataSourceId);
        }

        /// <summary>
        /// Stored procedure için doldurulacak parametreleri çekiyoruz
        /// </summary>
        public static List<DataSourceParameterViewModel> GetProcedureParameters(string procedureName)
        {
            // Lists the procedure's parameters from the database and maps each to an unsaved view
            // model with Id 0 and empty defaults, ready to be filled in and inserted.
            using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
            {
                List<DataSourceProcedureParameter> parameters = bso.GetProcedureParameters(procedureName);
                // "@" is stripped from the name, so "@UserId" becomes "UserId". IsOut is true only
                // for a mode of exactly "OUT"; "INOUT" maps to false.
                return parameters.Select(procedureParameter => new DataSourceParameterViewModel
                {
                    Name = procedureParameter.Name.Replace("@", ""),
                    DataSourceId = 0,
                    DataType = ConvertToTalnovioDataType(procedureParameter.DataType),
                    DefaultValue = null,
                    DefaultValueViewModel = new DefaultValueModel
                    {
                        DataType = ConvertToTalnovioDataType(procedureParameter.DataType),
                        Value = ""
                    },
                    Id = 0,
                    IsOut = procedureParameter.ParameterMode == "OUT",
                    LookupListId = 0,
                    ListViewModel = new DataSourceParameterListViewModel
                    {
                        Id = 0,
                        Title = ""
                    }
                }).ToList();
            }
        }

        /// <summary>
        /// Maps a SQL type name to a code from GetDataTypes by display name. The switch is
        /// case-sensitive, so "INT" falls to the default. Examples: "bigint" gives the "Tam Sayı"
        /// code 21, "decimal" gives 19, "date" gives 9, and "varchar" gives the "Uzun HTML" code 3.
        /// </summary>
        private static int ConvertToTalnovioDataType(string sqlDataTypeName)
        {
            switch (sqlDataTypeName)
            {
                case "date":
                case "time":
                case "timestamp":
                    return GetDataTypes().First(i => i.DataTypeName == "Tarih").DataType;
                case "integer":
                case "int":
                case "smallint":
                case "bigint":
                    return GetDataTypes().First(i => i.DataTypeName == "Tam Sayı").DataType;
                case "numeric":
                case "decimal":
                case "float":
                case "real":
                case "double":
                    return GetDataTypes().First(i => i.DataTypeName == "Ondalıklı").DataType;
                default:
                    return GetDataTypes().First(i => i.DataTypeName == "Uzun HTML").DataType;

            }
        }

        public static DataSource GetDataSourceById(int dataSourceId)
        {
            using (DataSourceBSO bso = new DataSourceBSO())
                return bso.Find(i => i.Id == dataSourceId);
        }

        /// <summary>
        /// Returns null when no data source has the key.
        /// </summary>
        public static DataSource GetDataSourceByKey(string key)
        {
            DataSource dataSource;
            using (DataSourceBSO bso = new DataSourceBSO())
                dataSource = bso.Find(i => i.Key == key);
            return dataSource;
        }

        /// <summary>
        /// Unlike GetDataSourceByKey, this never returns null: a missing key yields an empty model
        /// whose Key is null. GetDataSourceResult(string) relies on that to detect "not found".
        /// </summary>
        public static DataSourceViewModel GetDataSourceViewModelByKey(string key)
        {
            var model = new DataSourceViewModel();
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                var dataSource = bso.Find(i => i.Key == key);
                if (dataSource != null)
                {
                    // ValueInjecter copies properties that match by name and type from the entity
                    // onto the view model.
                    model.InjectFrom(dataSource);
                }
            }
            return model;
        }

        public static List<string> GetColumnNameByTableName(string tableName)
        {
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                return bso.GetColumnNameForTable(tableName);
            }
        }

        /// <summary>
        /// Builds and runs the SQL for a key without the error handling, paging and link
        /// substitution of GetDataSourceResult, and returns null for a null key.
        /// </summary>
        [Obsolete("Kullanımı iptal edildi.")]
        public static DataTable GetDataTableByDataSourceByKey(string key, NameValueCollection conditionParamsAndValues = null)
        {
            if (key == null)
                return null;
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                var sqlGenerator = new SqlGenerator();
                var sqlGenerateResult = sqlGenerator.GetSql(key, conditionParamsAndValues);
                // The cast assumes GetSql succeeded; a failed generation with a null Entity passes
                // null on to ToDataTable.
                return bso.ToDataTable((SqlParam)sqlGenerateResult.Entity);
            }
        }

        public static DataTable ToDataTable(SqlParam sqlParameter)
        {
            using (var bso = new DataSourceBSO())
            {
                return bso.ToDataTable(sqlParameter);
            }
        }

        public static int Execute(SqlParam sqlParameter)
        {
            using (var bso = new DataSourceBSO())
            {
                return bso.Execute(sqlParameter);
            }
        }

        /// <summary>
        /// Materializes the filtered entities with ToList before mapping, so the BSO can be
        /// disposed before the view models are returned.
        /// </summary>
        public static List<DataSourceViewModel> GetListByCriteria(Expression<Func<DataSource, bool>> expression)
        {
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                return bso.GetAll(expression).ToList().ToModel<DataSource, DataSourceViewModel>();
            }
        }

        /// <summary>
        /// Like GetDataSourceViewModelByKey, a missing id yields an empty model rather than null.
        /// </summary>
        public static DataSourceViewModel GetDataSourceModelById(int dataSourceId)
        {
            var model = new DataSourceViewModel();
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                var dataSource = bso.Find(i => i.Id == dataSourceId);
                if (dataSource != null)
                {
                    model.InjectFrom(dataSource);
                }
            }
            return model;
        }

        public static List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
            {
                return bso.GetDataSourceParameterByDataSourceId(dataSourceId);
            }
        }

        /// <summary>
        /// Returns the BSO's Update result, passed through unchanged.
        /// </summary>
        public static int UpdateDataSourceParameter(DataSourceParameterViewModel model)
        {
            using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
            {
                var parameter = new DataSourceParameter();
                parameter.InjectFrom(model);
                var row = bso.Update(parameter);
                return row;
            }
        }

        /// <summary>
        /// Entry point by key: a null key yields KeyCanNotBeNull, and an unknown key yields
        /// DataSourceNotFound. Otherwise the loaded view model and the caller's parameters are
        /// passed to the object overload, and any exception is converted into ExceptionOccuried
        /// with its message instead of being thrown.
        /// </summary>
        public static MDataSourceResult GetDataSourceResult(string key, NameValueCollection conditionParamsAndValues = null)
        {
            var result = new MDataSourceResult();
            if (key == null)
            {
                result.ResultCode = ResultCode.KeyCanNotBeNull;
                result.ResultMessage = "Key değeri boş geçilemez";
                return result;
            }
            try
            {
                var dataSource = GetDataSourceViewModelByKey(key);
                // A null Key on the returned model is how a missing data source shows up, since
                // GetDataSourceViewModelByKey returns an empty model rather than null.
                if (dataSource.Key.IsNull())
                {
                    result.ResultCode = ResultCode.DataSourceNotFound;
                    result.ResultMessage = "Datasource bulunamadı";
                    return result;
                }
                return GetDataSourceResult(dataSource, conditionParamsAndValues);
            }
            catch (Exception exp)
            {
                result.ResultCode = ResultCode.ExceptionOccuried;
                result.ResultMessage = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// Entry point by id: runs the data source with each stored parameter's default value as
        /// its argument, so callers cannot supply values. An id of 0 is rejected up front.
        /// </summary>
        public static MDataSourceResult GetDataSourceResult(int dataSourceId)
        {
            var result = new MDataSourceResult();
            if (dataSourceId == 0)
            {
                result.ResultCode = ResultCode.KeyCanNotBeNull;
                result.ResultMessage = "Key değeri doğru değil";
                return result;
            }
            try
            {
                var dataSource = GetDataSourceById(dataSourceId);
                var parameters = GetDataSourceParametersByDataSourceId(dataSourceId);
                var parameterCollection = new NameValueCollection();
                // NameValueCollection.Add appends, so two stored parameters with the same name
                // become one comma-joined value.
                foreach (var parameter in parameters)
                    parameterCollection.Add(parameter.Name, parameter.DefaultValue);
                if (dataSource.IsNull())
                {
                    result.ResultCode = ResultCode.DataSourceNotFound;
                    result.ResultMessage = "Datasource bulunamadı";
                    return result;
                }
                var dataSourceModel = new DataSourceViewModel();
                dataSourceModel.InjectFrom(dataSource);
                return GetDataSourceResult(dataSourceModel, parameterCollection);
            }
            catch (Exception exp)
            {
                result.ResultCode = ResultCode.ExceptionOccuried;
                result.ResultMessage = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// Core executor: accepts only a DataSourceViewModel, whose Query JSON is parsed, or a
        /// ready JSonObject. Select actions return the query table plus TotalRow, TotalPage and
        /// CurrentPage; other actions return an empty table and AffectedRow, or the insert's out
        /// values. Failures are reported through ResultCode and ResultMessage, never thrown.
        /// </summary>
        public static MDataSourceResult GetDataSourceResult(object dataSourceOrJSonObject, NameValueCollection conditionParamsAndValues = null)
        {
            var result = new MDataSourceResult();
            try
            {
                // Any other argument type throws here and is caught below, surfacing as
                // ExceptionOccuried.
                if (!(dataSourceOrJSonObject is DataSourceViewModel) && !(dataSourceOrJSonObject is JSonObject))
                {
                    throw new Exception("DataSource veya JSONObject tipinden başka parametre geçilemez.");
                }
                JSonObject jSonObject;
                if (dataSourceOrJSonObject is DataSourceViewModel)
                {
                    var dataSource = (DataSourceViewModel)dataSourceOrJSonObject;
                    var jsonOptions = new JsonSerializerSettings();
                    // The custom StringConverter is registered so the stored Query text
                    // deserializes with this project's string handling for JSonObject.
                    jsonOptions.Converters.Add(new StringConverter());
                    jSonObject = JsonConvert.DeserializeObject<JSonObject>(dataSource.Query, jsonOptions);
                }
                else
                {
                    jSonObject = (JSonObject)dataSourceOrJSonObject;
                }
                // Collects the out values reported to the caller: output parameters, paging
                // figures or AffectedRow.
                var parameterCollection = new NameValueCollection();
                var results = new List<DataTable>();
                if (jSonObject.Action == ActionType.Select)
                {
                    DataTable returnTable = null;
                    if (dataSourceOrJSonObject is DataSourceViewModel)
                    {
                        var sqlGenerator = new SqlGenerator();
                        var sqlGenerateResult = sqlGenerator.GetSql((DataSourceViewModel)dataSourceOrJSonObject, conditionParamsAndValues);
                        // After GetSql, the argument collection is replaced by the generator's
                        // InParameters, so later paging resolution sees the values the generator
                        // actually used.
                        conditionParamsAndValues = sqlGenerator.InParameters;
                        // A null Entity means generation failed; its Text becomes the thrown
                        // message and ends up in ResultMessage.
                        if (sqlGenerateResult.Entity == null)
                            throw new McmsException(sqlGenerateResult.Text);
                        var sqlParam = (SqlParam)sqlGenerateResult.Entity;
                        result.Sql = sqlParam.SqlString;
                        returnTable = ToDataTable(sqlParam);
                        // Only the stored data source path copies output-direction SQL parameters
                        // back to the caller; the JSonObject path does not.
                        foreach (var outParameter in sqlParam.NameValues.Where(i => i.ParameterDirection == ParameterDirection.Output))
                            parameterCollection.Add(outParameter.Name, outParameter.Value);
                        if (sqlParam.IsContainVariableList)
                        {
                            returnTable = AssistedLink(returnTable);
                        }
                    }
                    else
                    {
                        var sqlGenerator = new SqlGenerator();
                        var sqlGenerateResult = sqlGenerator.GetSql((JSonObject)dataSourceOrJSonObject, conditionParamsAndValues);
                        conditionParamsAndValues = sqlGenerator.InParameters;
                        if (sqlGenerateResult.Entity == null)
                            throw new McmsException(sqlGenerateResult.Text);
                        var sqlParam = (SqlParam)sqlGenerateResult.Entity;
                        result.Sql = sqlParam.SqlString;
                        returnTable = ToDataTable(sqlParam);
                        if (sqlParam.IsContainVariableList)
                        {
                            returnTable = AssistedLink(returnTable);
                        }
                    }
                    results.Add(returnTable);
                    var totalRow = 0;
                    var generalPage = 0;
                    var pageIndex = "0";
                    // Paged queries must return a TotalRow column, read from the first row. For
                    // example, 2500 total rows with Limit 0 (treated as 1000) give ceil(2500/1000)
                    // = 3 pages. With no paging or no rows, all three figures stay at 0 or "0".
                    if ((jSonObject.Paging != null) && returnTable.Rows.Count > 0)
                    {
                        totalRow = Convert.ToInt32(returnTable.Rows[0]["TotalRow"]);
                        if (jSonObject.Limit == 0)
                        {
                            jSonObject.Limit = 1000;
                        }
                        generalPage = (int)Math.Ceiling((double)totalRow / jSonObject.Limit);
                        // The page index is an expression resolved against the effective
                        // parameters, so it can come from a request value.
                        pageIndex = jSonObject.Paging.PageIndex.ToValue(conditionParamsAndValues);
                    }
                    parameterCollection.Add("TotalRow", totalRow.ToString(CultureInfo.InvariantCulture));
                    parameterCollection.Add("TotalPage", generalPage.ToString(CultureInfo.InvariantCulture));
                    parameterCollection.Add("CurrentPage", pageIndex);
                    result.ResultMessage = "Başarılı";
                }
                else
                {
                    // Non-select actions (Insert, Update, Delete) generate SQL the same way, but
                    // Entity is not checked for null here.
                    var sqlGenerator = new SqlGenerator();
                    OperationResult dataSourceSql;
                    if (dataSourceOrJSonObject is DataSourceViewModel)
                    {
                        dataSourceSql = sqlGenerator.GetSql((DataSourceViewModel)dataSourceOrJSonObject, conditionParamsAndValues);
                    }
                    else
                    {
                        dataSourceSql = sqlGenerator.GetSql((JSonObject)dataSourceOrJSonObject, conditionParamsAndValues);
                    }
                    var sqlParam = (SqlParam)dataSourceSql.Entity;
                    result.ResultMessage = "İşlem başarı ile gerçekleştirilmiştir.";
                    // When the target is a list table, the action runs through
                    // ListWorkflowIntegration on the generator's parsed JSonObject, and the
                    // generated SQL is not executed directly.
                    if (sqlGenerator.IsListTable)
                    {
                        var listWorkflowIntegration = new ListWorkflowIntegration();
                        OperationResult op;
                        switch (jSonObject.Action)
                        {
                            case ActionType.Delete:
                                op = listWorkflowIntegration.Delete(sqlGenerator.JSonObject, conditionParamsAndValues);
                                parameterCollection.Add("AffectedRow", Convert.ToString(op.Entity, CultureInfo.InvariantCulture));
                                break;
                            case ActionType.Update:
                                op = listWorkflowIntegration.Update(sqlGenerator.JSonObject,
                                    conditionParamsAndValues);
                                parameterCollection.Add("AffectedRow", op.Entity.ToString());
                                break;
                            case ActionType.Insert:
                                op = listWorkflowIntegration.Insert(sqlGenerator.JSonObject,
                                    conditionParamsAndValues);
                                // Insert replaces the whole out collection with the workflow's own
                                // NameValueCollection, so no AffectedRow entry is added for
                                // inserts.
                                parameterCollection = (NameValueCollection)op.Entity;
                                break;
                            default:
                                throw new McmsException("Hatalı sorgu");
                        }
                        // A failed workflow joins all alert messages into ResultMessage, each
                        // followed by a space, and sets FailedWorkflow; the result still carries
                        // the empty table and out collection.
                        if (op.ResultType != ResultType.Successful)
                        {
                            result.ResultMessage = op.Alerts.Aggregate("", (current, alert) => current + alert.Message + " ");
                            result.ResultCode = ResultCode.FailedWorkflow;
                        }
                    }
                    else
                    {
                        var affectRow = Execute(sqlParam);
                        parameterCollection.Add("AffectedRow", affectRow.ToString(CultureInfo.InvariantCulture));
                    }
                    // The empty placeholder table keeps Results at exactly one entry, so callers
                    // that take First() work for every action.
                    results.Add(new DataTable());
                }
                result.OutParameters = parameterCollection;
                result.Results = results;
            }
            catch (Exception exception)
            {
                result.ResultCode = ResultCode.ExceptionOccuried;
                result.ResultMessage = exception.Message;
            }
            return result;
        }

        /// <summary>
        /// Each GenerateSql overload returns the generated SQL text on success and the generator's
        /// error text otherwise, so the caller cannot tell them apart by type alone.
        /// </summary>
        public static string GenerateSql(int dataSourceId)
        {
            var sqlGenerator = new SqlGenerator();
            var dataSourceSql = sqlGenerator.GetSql(dataSourceId, null);
            if (dataSourceSql.ResultCode == ResultCode.Successful)
            {
                var sqlParam = (SqlParam)dataSourceSql.Entity;
                return sqlParam.SqlString;
            }
            return dataSourceSql.Text;
        }

        public static string GenerateSql(DataSourceViewModel dataSource, NameValueCollection conditionParamsAndValues = null)
        {
            var sqlGenerator = new SqlGenerator();
            var dataSourceSql = sqlGenerator.GetSql(dataSource, conditionParamsAndValues);
            if (dataSourceSql.ResultCode == ResultCode.Successful)
            {
                var sqlParam = (SqlParam)dataSourceSql.Entity;
                return sqlParam.SqlString;
            }
            return dataSourceSql.Text;
        }

        public static string GenerateSql(JSonObject jSonObject, NameValueCollection conditionParamsAndValues = null)
        {
            var sqlGenerator = new SqlGenerator();
            var dataSourceSql = sqlGenerator.GetSql(jSonObject, conditionParamsAndValues);
            if (dataSourceSql.ResultCode == ResultCode.Successful)
            {
                var sqlParam = (SqlParam)dataSourceSql.Entity;
                return sqlParam.SqlString;
            }
            return dataSourceSql.Text;
        }

        /// <summary>
        /// Inserts the parameter and, on success, copies the entity's Id back onto the view model
        /// it returns. It returns null when the BSO reports no inserted rows.
        /// </summary>
        public static DataSourceParameterViewModel InsertDataSourceParameter(DataSourceParameterViewModel viewModel)
        {
            using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
            {
                DataSourceParameter model = new DataSourceParameter();
                model.InjectFrom(viewModel);
                var row = bso.Insert(model);
                if (row <= 0)
                {
                    return null;
                }
                viewModel.Id = model.Id;
                return viewModel;
            }
        }

        /// <summary>
        /// Deletes every parameter of the given data source. It returns 1 on success and 0 if any
        /// exception is swallowed, so the number of rows deleted is not reported.
        /// </summary>
        public static int DeleteDataSourceParameter(int dataSourceId)
        {
            try
            {
                using (DataSourceParameterBSO bso = new DataSourceParameterBSO())
                {
                    bso.Delete(i => i.DataSourceId == dataSourceId);
                    return 1;
                }
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// The entity's Id is copied back onto the model after Update, and the same model instance
        /// is returned.
        /// </summary>
        public static DataSourceViewModel UpdateDataSource(DataSourceViewModel model)
        {
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                DataSource dataSource = new DataSource();
                dataSource.InjectFrom(model);
                bso.Update(dataSource);
                model.Id = dataSource.Id;
                return model;
            }
        }

        /// <summary>
        /// The Id read from the entity after Insert is returned on the same model instance the
        /// caller passed in.
        /// </summary>
        public static DataSourceViewModel InsertDataSource(DataSourceViewModel model)
        {
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                DataSource dataSource = new DataSource();
                dataSource.InjectFrom(model);
                bso.Insert(dataSource);
                model.Id = dataSource.Id;
                return model;
            }
        }

        /// <summary>
        /// Deletes by id and maps success and any exception to 1 or 0, without reporting whether a
        /// row matched.
        /// </summary>
        public static int DeleteDataSource(int id)
        {
            try
            {
                using (DataSourceBSO bso = new DataSourceBSO())
                {
                    bso.Delete(i => i.Id == id);
                    return 1;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the stored procedure names supplied by the BSO.
        /// </summary>
        public static List<string> GetProcedures()
        {
            using (DataSourceBSO bso = new DataSourceBSO())
            {
                return bso.GeProcedures();
            }
        }
    }
}
