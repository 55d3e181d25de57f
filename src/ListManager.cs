/*
 * Reads list definitions (MList rows) through ListBSO and maps them to ListViewModel, either with
 * ValueInjecter's InjectFrom or the ToModel extension, and creates new lists. Every method opens
 * its BSO objects in using blocks, so each call works on its own short-lived instances.
 * GetPagedListByFilter narrows the lists to those the user can reach through any of their roles'
 * ListPermission rows before paging. InsertList runs in one TransactionScope: it creates the
 * backing table, saves the MList row, adds the default columns and then links three of them to
 * other lists through GetListColumnsByListId and InsertListRelation. Lookups that find nothing
 * return an empty view model rather than null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MCMS.Common.Models.DbModels;
using MCMS.Common.ControlTypes;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using MCMS.BOL;
using MCMS.Common.Exceptions;
using MCMS.Common.Extension;
using System.Transactions;

namespace BLL
{
    public partial class ListManager
    {
        /// <summary>
        /// A null or empty filter matches every row. Otherwise both sides are lower-cased and
        /// matched as a prefix, so tableName "pro" matches both "Products" and "PROMO".
        /// </summary>
        public static List<ListViewModel> GetListByFilter(string tableName, string listName)
        {
            using (var target = new ListBSO())
            {
                var lists = target.GetList(x=>(string.IsNullOrEmpty(tableName) || x.TableName.ToLower().StartsWith(tableName.ToLower()))
                                              && (string.IsNullOrEmpty(listName) || x.Title.ToLower().StartsWith(listName.ToLower())));

                // InjectFrom returns object, so Cast restores the ListViewModel type before
                // building the list.
                var results = lists.Select(x => new ListViewModel().InjectFrom(x)).Cast<ListViewModel>().ToList();

                return results;
            }
        }

        /// <summary>
        /// The match is exact and on TableName, not Title. When no row matches, a blank
        /// ListViewModel is returned with Id left at its default, so callers never get null.
        /// </summary>
        public static ListViewModel GetListByListName(string listName)
        {
            using (var target = new ListBSO())
            {
                var list = target.GetList(x=>x.TableName==listName).FirstOrDefault();

                var results = new ListViewModel();
                if (list != null)
                {
                    results.InjectFrom(list);
                }

                return results;
            }
        }

        /// <summary>
        /// Unlike GetListByFilter, the prefix match applies no ToLower, so case handling is left to
        /// wherever the predicate is evaluated.
        /// </summary>
        public static PagedList<ListViewModel> GetPagedListByFilter(string tableName, string listName, int pageIndex, int pageSize, Guid userId)
        {
            using (var target = new ListBSO())
            using (var permissionTarget = new ListPermissionBSO())
            using (var userRoleBso = new UserRoleBSO())
            {
                var lists = target.GetList<int>(x => (string.IsNullOrEmpty(tableName) || x.TableName.StartsWith(tableName)) && (string.IsNullOrEmpty(listName) || x.Title.StartsWith(listName)),
                    a=>a.Id).ToList();

                // Collects the role Ids of the user. A user with no roles yields an empty list,
                // and the joins below then leave no lists.
                var roleIds =
                    userRoleBso.GetByUserId(userId).Select(z => z.RoleId).ToList();
                // The join keeps only permission rows whose RoleId appears in roleIds.
                var listPermissions =
                    permissionTarget.GetAll()
                        .Join(roleIds, p => p.RoleId, role => role, (p, role) => p).ToList();

                // A list survives if at least one of the user's permission rows grants change,
                // delete or read. When two roles both grant access, the list appears in two join
                // rows carrying the same MList instance, and Distinct collapses them into one.
                lists = lists
                    .Join(listPermissions, f => f.Id, li => li.ListId,
                        (f, li) => new { f, li })
                    .Where(c => c.li.AllowChange || c.li.AllowDelete || c.li.AllowRead)
                    .Select(c=>c.f).Distinct().ToList();
                
                // Paging happens after the permission filter, so page sizes and totals count only
                // the lists this user may see.
                var resultsDb = lists.ToPagedList(pageIndex, pageSize);

                var results = resultsDb.ToModel<MList, ListViewModel>();

                return results;
            }
        }

        /// <summary>
        /// Find returns at most one row. A missing id gives a blank view model instead of null, the
        /// same as GetListByListName.
        /// </summary>
        public static ListViewModel GetListById(int listId)
        {
            using (var target = new ListBSO())
            {
                var list = target.Find(q => q.Id == listId);

                var result = new ListViewModel();
                if (list != null)
                {
                    result.InjectFrom(list);
                }

                return result;
            }
        }

        public static List<ListViewModel> GetAllList()
        {
            using (var target = new ListBSO())
            {
                // The always-true predicate returns every list row, with no permission filtering.
                var lists = target.GetList(q => true);

                var results = lists.ToModel<MList, ListViewModel>();
                return results;
            }
        }

        public static ListViewModel InsertList(ListViewModel contentListInfo)
        {
            try
            {
                // Declared outside the scope so the new Id is still available for the final
                // re-read after the transaction has been disposed.
                int contentListId = 0;
                // Required joins an ambient transaction or starts one. If Complete is not reached,
                // disposing the scope rolls back the work done inside it.
                using (var ts = new TransactionScope(TransactionScopeOption.Required))
                {
                    using (var target = new ListBSO())
                    {
                        // The physical table is created from the requested TableName and Type
                        // before any metadata row is written.
                        target.CreateNewTable(contentListInfo.TableName, contentListInfo.Type);

                        #region Liste Bilgileri Kaydediliyor
                        var list = new MList();
                        list.Title = contentListInfo.Title;
                        list.Type = contentListInfo.Type;
                        list.TableName = contentListInfo.TableName;
                        list.IsVersionning = contentListInfo.IsVersionning;
                        list.IsSystem = contentListInfo.IsSystem;
                        list.IsReadOnly = contentListInfo.IsReadOnly;
                        list.SortOrder = contentListInfo.SortOrder;
                        list.IsDisabled = contentListInfo.IsDisabled;
                        list.IsActive = contentListInfo.IsActive;
                        list.CreatedBy = contentListInfo.CreatedBy;
                        list.CreateDate = contentListInfo.CreateDate;
                        // A new list starts with UpdatedBy and UpdateDate equal to its creator and
                        // creation date.
                        list.UpdatedBy = contentListInfo.CreatedBy;
                        list.UpdateDate = contentListInfo.CreateDate;
                        target.Insert(list);
                        // The Id is read back from the entity after Insert, and every column and
                        // relation below is keyed by it.
                        contentListId = list.Id;
                        #endregion

                        #region  Liste için gerekli olan kolonlar ekleniyor
                        // Default column set for every new list. Each row is marked RowState
                        // "NewTable" and given its sort order and its default expressions such as
                        // "User.Id" or "DateTime.Now()".
                        var listColumns = new List<ListColumnViewModel>();
                        // One timestamp is captured so all default columns share the same create
                        // and update time.
                        var dateNow = DateTime.Now;
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "Id", Title = "Id", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = false, SortOrder = 1, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.KeyField });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "ContentId", Title = "ContentId", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = true, SortOrder = 2, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "SiteLanguageId", Title = "Dil", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = true, SortOrder = 2, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, IsFilter = false, IsGrid = false });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "Title", Title = "Başlık", IsMultiLanguage = true, IsSystem = false, IsReadOnly = false, IsAutoGenerated = false, IsHidden = false, SortOrder = 3, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, MaxLength = 256, DefaultInsertValue = "DateTime.Now()", DefaultUpdateValue = "DateTime.Now()", IsGrid = true, IsFilter = true, IsRequired = true });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "Slug", Title = "Sistemdeki Adı", IsMultiLanguage = true, IsSystem = false, IsReadOnly = false, IsAutoGenerated = true, IsHidden = false, SortOrder = 4, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, MaxLength = 256, DefaultInsertValue = "ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))", DefaultUpdateValue = "ConvertHelper.ConvertToFriendlyUrl(ContentHelper.GetCurrentColumn('Title'))", IsRequired = false });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "CreatedBy", Title = "Ekleyen", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = false, SortOrder = 13, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, DefaultInsertValue = "User.Id" });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "CreateDate", Title = "Eklenme", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = false, SortOrder = 14, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.InsertTimeStamp, DefaultInsertValue = "DateTime.Now()" });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "UpdatedBy", Title = "Güncelleyen", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = false, SortOrder = 15, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, IsGrid = true, DefaultInsertValue = "User.Id", DefaultUpdateValue = "User.Id", IsFilter = true });
                        listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "UpdateDate", Title = "Güncellenme", IsSystem = true, IsReadOnly = true, IsAutoGenerated = false, IsHidden = false, SortOrder = 16, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.UpdatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.InsertTimeStamp, IsGrid = true, DefaultInsertValue = "DateTime.Now()", DefaultUpdateValue = "DateTime.Now()", IsFilter = true });
                        // Only lookup lists get the extra Value column, placed at sort order 5.
                        if (contentListInfo.Type == (int)ListTypes.LookUp)
                        {
                            listColumns.Add(new ListColumnViewModel { RowState = "NewTable", ListId = contentListId, IsUnLimited = false, FieldName = "Value", Title = "Value", IsMultiLanguage = true, IsSystem = false, IsReadOnly = false, IsAutoGenerated = true, IsHidden = false, SortOrder = 5, CreatedBy = contentListInfo.CreatedBy, CreateDate = dateNow, UpdatedBy = contentListInfo.CreatedBy, UpdateDate = dateNow, DecimalDigitCount = 0, Type = (int)DataType.SingleLineText, IsRequired = false });
                        }

                        using (var columnTarget = new ListColumnBSO())
                        {
                            // All default columns are handed over in a single updateListColumns
                            // call.
                            columnTarget.updateListColumns(listColumns);
                        }

                        // The columns are re-read to obtain their stored Ids. First throws if a
                        // FieldName is absent, and the catch below turns that into an
                        // McmsException.
                        var lc = GetListColumnsByListId(contentListId);
                        // One view model is reused for all three relations, and each block
                        // overwrites ListId, ListColumnId and RelatedListId before its
                        // InsertListRelation call.
                        var insertListRelation = new ListRelationViewModel();
                        insertListRelation.ListId = contentListId;
                        insertListRelation.ListColumnId = lc.First(l => l.FieldName == "SiteLanguageId").Id;
                        // The SiteLanguageId column is related to the list whose TableName is
                        // "SiteLanguage". If no such list exists, GetListByListName's blank model
                        // supplies its default Id.
                        insertListRelation.RelatedListId = GetListByListName("SiteLanguage").Id;
                        InsertListRelation(insertListRelation);

                        insertListRelation.ListId = contentListId;
                        insertListRelation.ListColumnId = lc.First(l => l.FieldName == "CreatedBy").Id;
                        // CreatedBy and UpdatedBy are both related to the list whose TableName is
                        // "User".
                        insertListRelation.RelatedListId = GetListByListName("User").Id;
                        InsertListRelation(insertListRelation);

                        insertListRelation.ListId = contentListId;
                        insertListRelation.ListColumnId = lc.First(l => l.FieldName == "UpdatedBy").Id;
                        insertListRelation.RelatedListId = GetListByListName("User").Id;
                        InsertListRelation(insertListRelation);
                        #endregion
                        // Complete is only reached after every step above has succeeded, and the
                        // commit happens when the scope is disposed.
                        ts.Complete();
                    }
                }
                // Re-reads the list through a fresh ListBSO after the scope has closed, so the
                // caller gets the stored row rather than the input model.
                return GetListById(contentListId);
            }
            catch (Exception ex)
            {
                // Any failure, from table creation to a missing column, is rethrown as
                // McmsException built only from the FullExceptionMessage text.
                throw new McmsException(ex.FullExceptionMessage());
            }
        }
    }
}
