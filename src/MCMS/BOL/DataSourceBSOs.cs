using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MCMS.Common;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL
{
    public class DataSourceBSO : BSO<DataSource>
    {
        /// <summary>
        /// Runs the statement and returns the rows it reads, in a table named "Table" as a DataSet fill
        /// names it (a table without a name cannot be written as XML).
        /// </summary>
        public DataTable ToDataTable(SqlParam sqlParam)
        {
            var table = new DataTable("Table");
            Run(sqlParam, command => new SqlDataAdapter(command).Fill(table));
            return table;
        }

        /// <summary>
        /// Runs the statement and returns the rows it changed.
        /// </summary>
        public int Execute(SqlParam sqlParam)
        {
            return Run(sqlParam, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Binds the statement's parameters (a null value as DBNull), runs it on an open connection and
        /// copies output values back into the parameters.
        /// </summary>
        private int Run(SqlParam sqlParam, Func<SqlCommand, int> run)
        {
            var connection = (SqlConnection)Context.Database.Connection;
            using (var command = new SqlCommand(sqlParam.SqlString, connection) { CommandType = sqlParam.CommandType })
            {
                foreach (var nameValue in sqlParam.NameValues)
                {
                    var parameter = command.Parameters.AddWithValue(nameValue.Name.StartsWith("@") ? nameValue.Name : "@" + nameValue.Name,
                        (object)nameValue.Value ?? DBNull.Value);
                    parameter.Direction = nameValue.ParameterDirection;
                    if (nameValue.ParameterDirection != ParameterDirection.Input)
                        parameter.Size = -1;
                }
                connection.Open();
                try
                {
                    var result = run(command);
                    foreach (var nameValue in sqlParam.NameValues.Where(n => n.ParameterDirection != ParameterDirection.Input))
                    {
                        var value = command.Parameters[nameValue.Name.StartsWith("@") ? nameValue.Name : "@" + nameValue.Name].Value;
                        nameValue.Value = value == DBNull.Value ? null : Convert.ToString(value);
                    }
                    return result;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        public List<string> GetColumnNameForTable(string tableName)
        {
            return Context.Database.SqlQuery<string>(
                "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @p0 ORDER BY ORDINAL_POSITION", tableName).ToList();
        }

        /// <summary>
        /// The names of the database's stored procedures.
        /// </summary>
        public List<string> GeProcedures()
        {
            return Context.Database.SqlQuery<string>(
                "SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = 'PROCEDURE' ORDER BY ROUTINE_NAME").ToList();
        }
    }

    public class DataSourceParameterBSO : BSO<DataSourceParameter>
    {
        /// <summary>
        /// The procedure's parameters in order; ParameterMode is IN, or OUT for an output parameter.
        /// </summary>
        public List<DataSourceProcedureParameter> GetProcedureParameters(string procedureName)
        {
            return Context.Database.SqlQuery<DataSourceProcedureParameter>(
                "SELECT PARAMETER_NAME AS Name, DATA_TYPE AS DataType, CASE WHEN PARAMETER_MODE = 'IN' THEN 'IN' ELSE 'OUT' END AS ParameterMode"
                + " FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME = @p0 ORDER BY ORDINAL_POSITION", procedureName).ToList();
        }

        /// <summary>
        /// The data source's parameters, each with its default value and the lookup list it draws from.
        /// </summary>
        public List<DataSourceParameterViewModel> GetDataSourceParameterByDataSourceId(int dataSourceId)
        {
            var parameters = GetList(p => p.DataSourceId == dataSourceId);
            var listIds = parameters.Select(p => p.LookupListId).ToList();
            var lists = Context.Lists.AsNoTracking().Where(l => listIds.Contains(l.Id)).ToList();
            return parameters.Select(p =>
            {
                var model = (DataSourceParameterViewModel)new DataSourceParameterViewModel().InjectFrom(p);
                model.DefaultValueViewModel = new DefaultValueModel { DataType = p.DataType, Value = p.DefaultValue };
                var list = lists.FirstOrDefault(l => l.Id == p.LookupListId);
                model.ListViewModel = new DataSourceParameterListViewModel { Id = p.LookupListId, Title = list == null ? "" : list.Title };
                return model;
            }).ToList();
        }
    }
}
