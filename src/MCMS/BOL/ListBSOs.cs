using System;
using System.Collections.Generic;
using System.Linq;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;

namespace MCMS.BOL
{
    public class ListBSO : BSO<MList>
    {
        /// <summary>
        /// Creates the list's live table [tableName] and version table [tableNameHistory] with the system
        /// columns that ListManager.InsertList describes; a LookUp list (type 3) also gets Value.
        /// </summary>
        public void CreateNewTable(string tableName, int type)
        {
            var columns = "[ContentId] uniqueidentifier NULL, [SiteLanguageId] uniqueidentifier NULL, [Title] nvarchar(256) NULL, [Slug] nvarchar(256) NULL, "
                          + (type == 3 ? "[Value] nvarchar(max) NULL, " : "")
                          + "[CreatedBy] uniqueidentifier NULL, [CreateDate] datetime NULL, [UpdatedBy] uniqueidentifier NULL, [UpdateDate] datetime NULL";
            var name = SqlName(tableName);
            var historyName = SqlName(tableName + "History");
            Context.Database.ExecuteSqlCommand("CREATE TABLE " + name + " ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, " + columns + ")");
            Context.Database.ExecuteSqlCommand("CREATE TABLE " + historyName + " ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [BundleGuid] uniqueidentifier NULL, " + columns + ")");
        }

        public List<ListColumnViewModel> GetListColumnByListIdByTypeId(int listId, int typeId)
        {
            var columns = Context.ListColumns.AsNoTracking().Where(c => c.ListId == listId && c.Type == typeId).OrderBy(c => c.SortOrder).ToList();
            var models = columns.ToModel<ListColumn, ListColumnViewModel>();
            for (var i = 0; i < columns.Count; i++)
                models[i].IsUnLimited = columns[i].IsUnlimited;
            return models;
        }

        /// <summary>
        /// The live items of the list as ContentId/Title pairs, in the language with the given slug.
        /// </summary>
        public List<ListForeignKeyValueViewModel> GetForeignKeyValuessByListName(string listName, string defaultLanguage)
        {
            var list = Find(l => l.TableName == listName);
            if (list == null)
                return new List<ListForeignKeyValueViewModel>();
            return Context.Database.SqlQuery<ListForeignKeyValueViewModel>(
                "SELECT t.[ContentId] AS [Key], t.[Title] AS [Value] FROM " + SqlName(list.TableName) + " t"
                + " INNER JOIN [SiteLanguage] sl ON sl.[ContentId] = t.[SiteLanguageId] WHERE sl.[Slug] = @p0 ORDER BY t.[Title]",
                defaultLanguage).ToList();
        }

        /// <summary>
        /// A table or column name in brackets.
        /// </summary>
        internal static string SqlName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    public class ListColumnBSO : BSO<ListColumn>
    {
        /// <summary>
        /// Saves the column rows: a column without Id is added, one with Id is updated. A new column
        /// whose RowState is not "NewTable" is first added to the list's live and History tables, so that
        /// a column the database refuses leaves no row; a column whose FieldName differs from its
        /// OldFieldName is renamed in both tables.
        /// </summary>
        public bool updateListColumns(List<ListColumnViewModel> listColumns)
        {
            foreach (var model in listColumns)
            {
                var column = new ListColumn();
                column.InjectFrom(model);
                column.IsUnlimited = model.IsUnLimited;
                if (model.Id == 0)
                {
                    if (model.RowState != "NewTable")
                    {
                        var list = Context.Lists.AsNoTracking().First(l => l.Id == model.ListId);
                        var definition = ListBSO.SqlName(model.FieldName) + " " + SqlType(model) + " NULL";
                        Context.Database.ExecuteSqlCommand("ALTER TABLE " + ListBSO.SqlName(list.TableName) + " ADD " + definition);
                        Context.Database.ExecuteSqlCommand("ALTER TABLE " + ListBSO.SqlName(list.TableName + "History") + " ADD " + definition);
                    }
                    Insert(column);
                    model.Id = column.Id;
                }
                else
                {
                    if (model.OldFieldName.IsNotNull() && model.OldFieldName != model.FieldName)
                    {
                        var list = Context.Lists.AsNoTracking().First(l => l.Id == model.ListId);
                        Context.Database.ExecuteSqlCommand("EXEC sp_rename @p0, @p1, 'COLUMN'", list.TableName + "." + model.OldFieldName, model.FieldName);
                        Context.Database.ExecuteSqlCommand("EXEC sp_rename @p0, @p1, 'COLUMN'", list.TableName + "History." + model.OldFieldName, model.FieldName);
                    }
                    Update(column);
                }
            }
            return true;
        }

        /// <summary>
        /// The SQL type that holds values of the column's type code (DataSourceManager.GetDataTypes).
        /// </summary>
        private static string SqlType(ListColumnViewModel column)
        {
            switch (column.Type)
            {
                case 9:
                case 22:
                case 23:
                    return "datetime";
                case 19:
                    return "decimal(18," + column.DecimalDigitCount + ")";
                case 21:
                    return "int";
                case 25:
                    return "bit";
                case 26:
                    return column.IsStoredInDb ? "varbinary(max)" : "nvarchar(max)";
                case 1:
                case 17:
                    return column.MaxLength.HasValue && !column.IsUnLimited ? "nvarchar(" + column.MaxLength.Value + ")" : "nvarchar(max)";
                default:
                    return "nvarchar(max)";
            }
        }
    }

    public class ListRelationBSO : BSO<ListRelation>
    {
    }

    public class ListPermissionBSO : BSO<ListPermission>
    {
        public List<ListPermissionViewModel> GetListPermissionViewModels(int listId)
        {
            return GetList(p => p.ListId == listId).ToModel<ListPermission, ListPermissionViewModel>();
        }
    }

    public class ListWorkflowBSO : BSO<ListWorkflow>
    {
        /// <summary>
        /// The workflow step, or null when no step has the Id.
        /// </summary>
        public ListWorkflowViewModel GetListWorkflowById(int id)
        {
            var workflow = Find(w => w.Id == id);
            return workflow == null ? null : (ListWorkflowViewModel)new ListWorkflowViewModel().InjectFrom(workflow);
        }

        /// <summary>
        /// The list's workflow steps in their Order.
        /// </summary>
        public List<ListWorkflowViewModel> GetListWorkflowViewModels(int listId)
        {
            return GetList<int>(w => w.ListId == listId, w => w.Order).ToModel<ListWorkflow, ListWorkflowViewModel>();
        }
    }

    public class ContentBSO : BSO<Content>
    {
        /// <summary>
        /// The content, or null when no content has the Id.
        /// </summary>
        public ContentViewModel GetContentById(Guid id)
        {
            var content = Find(c => c.Id == id);
            return content == null ? null : (ContentViewModel)new ContentViewModel().InjectFrom(content);
        }
    }
}
