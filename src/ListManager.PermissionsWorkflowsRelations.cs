/*
 * Static data-access helpers for list permissions, list workflow stages, content records,
 * foreign-key values and list relations. Each method opens its own BSO in a using block, so the
 * object is disposed on return. Between view models and entities, values are copied with
 * ValueInjecter's InjectFrom. Insert and update report success by returning a model and failure by
 * returning null, while delete-by-id methods return 1 or 0. The workflow lookups sort a list's
 * stages by Order and find the next, previous or first stage by role.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MCMS.BOL;
using MCMS.Common;
using MCMS.Common.Extension;
using MCMS.Common.Models.DbModels;
using System.Transactions;
using MCMS.Common.Helper;
using MCMS.Common.Models.ViewModels;
using Omu.ValueInjecter;
using DbExtensions;

namespace BLL
{
    public partial class ListManager
    {

        /// <summary>
        /// Created once for the type, so every static member of ListManager that uses it draws from
        /// one sequence instead of making a new Random per call.
        /// </summary>
        private static readonly Random Random = new Random();

        #region ListPermission

        /// <summary>
        /// Get ListPermission by id
        /// </summary>
        /// <param name="id">Id as int</param>
        /// <returns>ListPermissionViewModel</returns>
        public static ListPermissionViewModel GetListPermissionById(int id)
        {
            using (ListPermissionBSO bso = new ListPermissionBSO())
            {
                // Find returns null when no row has this id, and that null is passed straight back
                // to the caller.
                ListPermission entity = bso.Find(x => x.Id == id);
                if (entity == null)
                {
                    return null;
                }
                var model = new ListPermissionViewModel();
                // InjectFrom copies the properties whose names and types match, so a view-model
                // field with no matching entity field stays at its default.
                model.InjectFrom(entity);
                return model;
            }
        }
        /// <summary>
        /// Insert ListPermission
        /// </summary>
        /// <param name="permission"> ListPermissionViewModel</param>
        /// <returns> ListPermissionViewModel</returns>
        public static ListPermissionViewModel InsertListPermission(
            ListPermissionViewModel permission)
        {
            using (ListPermissionBSO bso = new ListPermissionBSO())
            {
                ListPermission entity = new ListPermission();
                entity.InjectFrom(permission);
                // Insert's return value is treated as a row count, and anything above zero counts
                // as success.
                if (bso.Insert(entity) > 0)
                {
                    // The caller's own model object is given the entity's Id and returned, so the
                    // caller gets the same instance back rather than a copy reloaded from the
                    // store.
                    permission.Id = entity.Id;
                    return permission;
                }
                return null;
            }
        }
        /// <summary>
        /// Update ListPermission
        /// </summary>
        /// <param name="permission"> ListPermissionViewModel</param>
        /// <returns> ListPermissionViewModel</returns>
        public static ListPermissionViewModel UpdateListPermission(
            ListPermissionViewModel permission)
        {
            using (ListPermissionBSO bso = new ListPermissionBSO())
            {
                ListPermission entity = new ListPermission();
                entity.InjectFrom(permission);
                // On success the input model is returned as given and is not reread from the
                // store, so values set by the store do not show up in it.
                if (bso.Update(entity) > 0)
                {
                    return permission;
                }

                return null;
            }
        }
        /// <summary>
        /// Delete ListPermission by id
        /// </summary>
        /// <param name="id">Id as int</param>
        /// <returns>int</returns>
        public static int DeleteListPermission(int id)
        {
            using (ListPermissionBSO bso = new ListPermissionBSO())
            {
                // Any exception from Delete is turned into 0, so the caller cannot tell which
                // failure happened. If no row matches and Delete does not throw, the method still
                // returns 1.
                try
                {
                    bso.Delete(i => i.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Delete ListPermission by model
        /// </summary>
        /// <param name="model">Model</param>
        /// <returns>int</returns>
        public static int DeleteListPermissionModel(ListPermissionViewModel model)
        {
            using (ListPermissionBSO bso = new ListPermissionBSO())
            {
                var entity = new ListPermission();
                entity.InjectFrom(model);
                // Returns 1 once the delete has run, as DeleteListPermission does. Exceptions
                // from Delete are not caught here and reach the caller.
                bso.Delete(entity);
                return 1;
            }
        }

        #endregion

        #region ListWorkFlow

        /// <summary>
        /// Get ListWorkFlow by id
        /// </summary>
        /// <param name="id">Id as int</param>
        /// <returns>ListWorkFlowViewModel</returns>
        public static ListWorkflowViewModel GetListWorkflowById(int id)
        {
            using(ListWorkflowBSO bso = new ListWorkflowBSO())
            {
                // The BSO builds the view model itself, unlike the permission getter, which maps
                // the entity here.
                return bso.GetListWorkflowById(id);
            }
        }

        /// <summary>
        /// Get ListWorkFlow by list id
        /// </summary>
        /// <param name="ListId">List Id as int</param>
        /// <returns>ListWorkFlowViewModel</returns>
        public static List<ListWorkflowViewModel> GetListWorkflowsByListId(int ListId)
        {
            using (ListWorkflowBSO bso = new ListWorkflowBSO())
            {
                // Returns whatever collection the BSO builds for the list id, with no sorting or
                // filtering added here.
                return bso.GetListWorkflowViewModels(ListId);
            }
        }

        /// <summary>
        /// Insert ListWorkFlow
        /// </summary>
        /// <param name="listWorkflow"> ListWorkFlowViewModel</param>
        /// <returns> ListWorkFlowViewModel</returns>
        public static ListWorkflowViewModel InsertListWorkflow(ListWorkflowViewModel listWorkflow)
        {
            using (ListWorkflowBSO bso = new ListWorkflowBSO())
            {
                ListWorkflow entity = new ListWorkflow();
                entity.InjectFrom(listWorkflow);
                if (bso.Insert(entity) > 0)
                {
                    // The result is reloaded through GetListWorkflowById, which opens a second BSO
                    // while this one is still open, so the caller gets what the store now holds
                    // for the new Id.
                    return GetListWorkflowById(entity.Id);
                }
                return null;
            }
        }

        /// <summary>
        /// Update ListWorkFlow
        /// </summary>
        /// <param name="listWorkflow"> ListWorkFlowViewModel</param>
        /// <returns> ListWorkFlowViewModel</returns>
        public static ListWorkflowViewModel UpdateListWorkflow(
            ListWorkflowViewModel listWorkflow)
        {
            using (ListWorkflowBSO bso = new ListWorkflowBSO())
            {
                ListWorkflow entity = new ListWorkflow();
                entity.InjectFrom(listWorkflow);
                if (bso.Update(entity) > 0)
                {
                    // Reloads by Id as the insert does, so the returned model shows the stored row
                    // rather than the values passed in.
                    return GetListWorkflowById(entity.Id);
                }

                return null;
            }
        }
        /// <summary>
        /// Delete ListWorkFlow by id
        /// </summary>
        /// <param name="id">Id as int</param>
        /// <returns>int</returns>
        public static int DeleteListWorkflow(int id)
        {
            using (ListWorkflowBSO bso = new ListWorkflowBSO())
            {
                try
                {
                    // Works like DeleteListPermission: exceptions become 0, and a delete that
                    // matches nothing still returns 1.
                    bso.Delete(i => i.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// Get Next Workflow for the current Workflow of a roleid
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="roleid"></param>
        /// <returns></returns>
        public static Guid GetNextWorkflow(int listId, Guid roleid)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {
                    // Guid.Empty covers three cases: the role is not in the list's stages, the
                    // role is at the last stage, or the query threw.
                    Guid nextWorkflow = Guid.Empty;
                    int counter = 0;
                    //get List of Workflows for the given List Id
                    List<ListWorkflow> listWorkflows = bso
                        .GetList(lw => lw.ListId == listId)
                        .OrderBy(lw => lw.Order).ToList();
                    foreach (ListWorkflow listWorkflow in listWorkflows)
                    {
                        // Only the first stage with this role is looked at, because both branches
                        // below leave the loop.
                        if (listWorkflow.RoleId == roleid)
                        {
                            // For stages with roles A, B, C, asking for B (counter 1) returns C.
                            // Asking for C (counter 2) stops here because 3 >= 3, so Guid.Empty is
                            // returned.
                            if ((counter + 1) >= listWorkflows.Count)
                                break;
                            // Only the next stage's RoleId is returned. GetPrevWorkflow returns a
                            // whole view model instead.
                            nextWorkflow = listWorkflows[counter + 1].RoleId;
                            break;
                        }
                        counter += 1;
                    }
                    return nextWorkflow;
                }
                catch (Exception)
                {
                    // A failed query gives the same Guid.Empty as "no next stage".
                    return Guid.Empty;
                }
            }
        }


        /// <summary>
        /// Get Prev Workflow for the current Workflow of a roleid
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="roleid"></param>
        /// <returns></returns>
        public static ListWorkflowViewModel GetPrevWorkflow(int listId, Guid roleid)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {
                    // counter always equals the index of listWorkflow in the sorted list, and it
                    // is used to reach the stage before it.
                    int counter = 0;
                    //get List of Workflows for the given List Id

                    List<ListWorkflow> listWorkflows = bso
                        .GetList(lw => lw.ListId == listId)
                        .OrderBy(lw => lw.Order).ToList();

                    foreach (ListWorkflow listWorkflow in listWorkflows)
                    {
                        // Unlike GetNextWorkflow, this loop does not stop at a role match at index
                        // 0. For stages A, B, A, asking for A skips index 0, carries on, and
                        // returns B, the stage before the second A.
                        if (listWorkflow.RoleId == roleid)
                        {
                            if ((counter - 1) >= 0)
                            {
                                var model = new ListWorkflowViewModel();
                                // The previous stage's entity is copied into a new view model with
                                // InjectFrom, so only the properties with matching names and types
                                // are filled.
                                model.InjectFrom(listWorkflows[counter - 1]);
                                return model;

                            }
                        }
                        counter += 1;
                    }
                    // Reached when the role is not in the list or appears only as the first stage.
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Get first Workflow for any List
        /// </summary>
        /// <param name="listId"></param>
        /// <returns></returns>
        public static ListWorkflow GetFirstWorkflow(int listId)
        {
            using (var bso = new ListWorkflowBSO())
            {
                try
                {
                    // Returns the raw entity with the lowest Order, not a view model. It is null
                    // when the list has no stages or when the query throws.
                    return
                        (bso.GetList(lw => lw.ListId == listId)
                    .OrderBy(lw => lw.Order)).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }


            }
        }

        #endregion


        #region Content

        /// <summary>
        /// Insert Content
        /// </summary>
        /// <param name="contentViewModel"> Content View Model</param>
        /// <returns>ContentViewModel</returns>
        public static ContentViewModel InsertContent(ContentViewModel contentViewModel)
        {
            using (ContentBSO bso = new ContentBSO())
            {
                Content entity = new Content();
                entity.InjectFrom(contentViewModel);
                // Content is keyed by a Guid, and on success it is reloaded through GetContentById
                // rather than the input being returned.
                if (bso.Insert(entity) > 0)
                {
                    return GetContentById(entity.Id);
                }
                return null;
            }
        }

        /// <summary>
        /// The BSO builds the view model directly, and no mapping happens here.
        /// </summary>
        public static ContentViewModel GetContentById(Guid id)
        {
            using (ContentBSO bso = new ContentBSO())
            {
                return bso.GetContentById(id);
            }
        }

        public static ContentViewModel UpdateContent(ContentViewModel contentViewModel)
        {
            using (ContentBSO bso = new ContentBSO())
            {
                Content entity = new Content();
                entity.InjectFrom(contentViewModel);
                // Follows the same pattern as InsertContent: it reloads on a positive count and
                // returns null otherwise.
                if (bso.Update(entity) > 0)
                {
                    return GetContentById(entity.Id);
                }

                return null;
            }
        }

        #endregion
        #region ForeignList

        public static List<ListForeignKeyValueViewModel> GetForeignKeyValuesByListName(string listName , string defaultLanguage)
        {
            using (ListBSO bso = new ListBSO())
            {
                // listName and defaultLanguage go to the BSO unchanged. Each item is copied into a
                // new view model, and the cast is needed because InjectFrom returns object.
                return bso.GetForeignKeyValuessByListName(listName , defaultLanguage).Select(x => (ListForeignKeyValueViewModel)new ListForeignKeyValueViewModel().InjectFrom(x)).ToList();
            }
        }


        #endregion

        #region ListRelation

        /// <summary>
        /// Insert ListRelation
        /// </summary>
        /// <param name="listRelationViewModel"> ListRelationViewModel</param>
        /// <returns> ListRelationViewModel</returns>
        public static ListRelationViewModel InsertListRelation(ListRelationViewModel listRelationViewModel)
        {
            using (ListRelationBSO bso = new ListRelationBSO())
            {
                ListRelation entity = new ListRelation();
                entity.InjectFrom(listRelationViewModel);
                // Works like InsertListPermission: the entity's Id is copied onto the caller's
                // model, which is returned as the same instance.
                if (bso.Insert(entity) > 0)
                {
                    listRelationViewModel.Id = entity.Id;
                    return listRelationViewModel;
                }
                return null;
            }
        }


        /// <summary>
        /// Update ListRelation
        /// </summary>
        /// <param name="listRelationViewModel"> ListRelationViewModel</param>
        /// <returns> ListRelationViewModel</returns>
        public static ListRelationViewModel UpdateListRelation(ListRelationViewModel listRelationViewModel)
        {
            using (ListRelationBSO bso = new ListRelationBSO())
            {
                ListRelation entity = new ListRelation();
                entity.InjectFrom(listRelationViewModel);
                // The input model is returned unchanged on success and is not reloaded.
                if (bso.Update(entity) > 0)
                {
                    return listRelationViewModel;
                }

                return null;
            }
        }
        /// <summary>
        /// Delete ListRelation by id
        /// </summary>
        /// <param name="id">Id as int</param>
        /// <returns>int</returns>
        public static int DeleteListRelation(int id)
        {
            using (ListRelationBSO bso = new ListRelationBSO())
            {
                try
                {
                    // Exceptions are swallowed and reported as 0. Success means only that Delete
                    // did not throw.
                    bso.Delete(i => i.Id == id);
                    return 1;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Get All ListRelation
        /// </summary>
        /// <returns>List<ListRelationViewModel></returns>
        public static List<ListRelationViewModel> GetAllListRelation()
        {
            using (ListRelationBSO bso = new ListRelationBSO())
            {
                // Every relation row is loaded into memory before ToModel maps the whole list to
                // view models.
                List<ListRelation> listRelationEntity = bso.GetAll().ToList();
                return listRelationEntity.ToModel<ListRelation, ListRelationViewModel>();
            }
        }

        /// <summary>
        /// Get ListRelation by list id
        /// </summary>
        /// <param name="listId"></param>
        /// <returns> List<ListRelationViewModel></returns>
        public static List<ListRelationViewModel> GetListRelationByListId(int listId)
        {
            using (ListRelationBSO bso = new ListRelationBSO())
            {
                // Each relation triggers two more lookups, one for its column and one for its
                // related list. The model is filled by hand rather than with InjectFrom so that
                // these derived names can be added.
                List<ListRelation> listRelationEntity = bso.GetList(x => x.ListId == listId);
                List<ListRelationViewModel> listRelationModel = new List<ListRelationViewModel>();
                foreach(ListRelation item in listRelationEntity)
                {
                    var relation = new ListRelationViewModel();
                    relation.Id = item.Id;
                    relation.ListColumnId = item.ListColumnId;
                    // FieldName is read straight off the result of GetListColumnById, so the
                    // relation's ListColumnId has to resolve to a column.
                    relation.ListColumnName = GetListColumnById(item.ListColumnId).FieldName;
                    relation.ListId = item.ListId;
                    relation.RelatedListId = item.RelatedListId;
                    // TableName is read straight off the result of GetListById, so RelatedListId
                    // has to resolve to an existing list.
                    relation.RelatedListTableName = GetListById(item.RelatedListId).TableName;
                    listRelationModel.Add(relation);
                }
                return listRelationModel;
            }
        }

       
        #endregion

    }
}
