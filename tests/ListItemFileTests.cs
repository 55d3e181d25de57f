using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using BLL;
using MCMS.Common.Models.ViewModels;
using Xunit;

namespace Tests
{
    /// <summary>
    /// File columns of a list item: one kept in the database, one saved on disk under
    /// ~/documents/file/{list}/. Saving on disk maps the path through HostingEnvironment, which answers
    /// only inside a request that ASP.NET processes, so the item is written by a handler (FileJob.ashx)
    /// of an ASP.NET application hosted in a folder of its own.
    /// </summary>
    public class ListItemFileTests
    {
        public ListItemFileTests()
        {
            Db.Ready();
        }

        [Fact]
        public void Files_are_kept_in_the_database_or_on_disk_on_insert_and_update()
        {
            var site = Path.Combine(Path.GetTempPath(), Db.Unique("site"));
            var bin = Directory.CreateDirectory(Path.Combine(site, "bin")).FullName;
            var here = Path.GetDirectoryName(new Uri(typeof(ListItemFileTests).Assembly.CodeBase).LocalPath);
            foreach (var dll in Directory.GetFiles(here, "*.dll"))
                File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(site, "web.config"));
            File.WriteAllText(Path.Combine(site, "FileJob.ashx"), "<%@ WebHandler Language=\"C#\" Class=\"Tests.FileJobHandler\" %>");

            var host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", site);
            var answer = host.Get("FileJob.ashx").Split('|');

            Assert.True(answer.Length == 4, string.Join("|", answer));
            var list = ListManager.GetListById(int.Parse(answer[0]));
            var columns = ListManager.GetListColumnsByListId(list.Id).ToDictionary(c => c.FieldName, c => c.Id);
            var rows = ListItemJobsTests.History(list, new Guid(answer[1]));
            var path = (string)rows[0]["Document"];
            Assert.Matches("^/documents/file/" + list.TableName + "/rapor-[0-9a-f-]{36}\\.txt$", path);
            Assert.Equal("İlk rapor", File.ReadAllText(site + path));
            Assert.Equal(FileJobHandler.Photo, ListManager.GetListItemFile(list.Id, (int)rows[0]["Id"], columns["Photo"]));
            Assert.Equal(new byte[] { 9, 8, 7 }, ListManager.GetListItemFile(list.Id, (int)rows.Last()["Id"], columns["Photo"]));
            Assert.Equal(DBNull.Value, rows.Last()["Document"]);
            var second = (string)rows[rows.Length - 2]["Document"];
            Assert.NotEqual(path, second);
            Assert.Equal("Yeni rapor", File.ReadAllText(site + second));
            Assert.Equal("Fotoğraf Alanı boş geçilemez.", answer[2]);
            var published = Db.Sql("SELECT * FROM [" + list.TableName + "] WHERE ContentId=@p0", new Guid(answer[3])).Rows[0];
            Assert.Equal(new byte[] { 5, 6 }, published["Photo"]);
            Assert.Equal("Son rapor", File.ReadAllText(site + published["Document"]));
            Assert.Single(Directory.GetFiles(site + "/documents/file/" + list.TableName, "son-*"));
            // The site stays (run.sh removes its temporary folder): deleting it now would make ASP.NET unload the application.
        }

        [Fact]
        public void A_version_without_a_stored_file_gives_no_file()
        {
            var list = ListItemFlowTests.NewList();
            ListManager.UpdateListColumns(new List<ListColumnViewModel> { new ListColumnViewModel { ListId = list.Id, FieldName = "Photo", Title = "Fotoğraf", Type = 26, IsStoredInDb = true, SortOrder = 6, CreateDate = DateTime.Now, UpdateDate = DateTime.Now } });
            var added = ListManager.InsertListItem(list.Id, null, Db.Turkish, new NameValueCollection { { "Title", "Fotoğrafsız" } }, UserManager.GetUserByUserId(Db.Admin), null);

            var photo = ListManager.GetListColumnsByListId(list.Id).Single(c => c.FieldName == "Photo").Id;
            Assert.All(ListItemJobsTests.History(list, added.ContentId), r => Assert.Null(ListManager.GetListItemFile(list.Id, (int)r["Id"], photo)));
        }
    }

    /// <summary>
    /// The hosted application's entry: runs one page as a request.
    /// </summary>
    public class AspNetHost : MarshalByRefObject
    {
        public string Get(string page)
        {
            var writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", writer));
            return writer.ToString();
        }
    }

    /// <summary>
    /// FileJob.ashx: adds an item with a photo kept in the database and a document saved on disk, then
    /// updates it with a new document, then with a new photo and the document removed; updates and
    /// approves a second item with a new photo and document. Answers "listId|contentId|alerts of an
    /// insert without the required photo|second contentId".
    /// </summary>
    public class FileJobHandler : IHttpHandler
    {
        public static readonly byte[] Photo = { 137, 80, 78, 71, 0, 255 };

        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            var list = ListItemFlowTests.NewList();
            ListManager.UpdateListColumns(new List<ListColumnViewModel>
            {
                new ListColumnViewModel { ListId = list.Id, FieldName = "Photo", Title = "Fotoğraf", Type = 26, IsStoredInDb = true, IsRequired = true, SortOrder = 6, CreateDate = DateTime.Now, UpdateDate = DateTime.Now },
                new ListColumnViewModel { ListId = list.Id, FieldName = "Document", Title = "Belge", Type = 26, SortOrder = 7, CreateDate = DateTime.Now, UpdateDate = DateTime.Now },
            });
            var admin = UserManager.GetUserByUserId(Db.Admin);
            var added = ListManager.InsertListItem(list.Id, null, Db.Turkish, new NameValueCollection { { "Title", "Dosyalı" } }, admin,
                new PostedFiles { { "Photo", "foto.png", Photo }, { "Document", "rapor.txt", Encoding.UTF8.GetBytes("İlk rapor") } });
            ListManager.UpdateListItem(list.Id, added.ContentId, Db.Turkish, new NameValueCollection { { "Title", "Dosyalı" } }, admin,
                new PostedFiles { { "Document", "rapor.txt", Encoding.UTF8.GetBytes("Yeni rapor") } });
            ListManager.UpdateListItem(list.Id, added.ContentId, Db.Turkish, new NameValueCollection { { "Title", "Dosyalı" }, { "Document", "remove" } }, admin,
                new PostedFiles { { "Photo", "foto2.png", new byte[] { 9, 8, 7 } } });
            var missing = ListManager.InsertListItem(list.Id, null, Db.Turkish, new NameValueCollection { { "Title", "Fotoğrafsız" } }, admin,
                new PostedFiles { { "Document", "ek.txt", new byte[1] } });
            var second = ListManager.InsertListItem(list.Id, null, Db.Turkish, new NameValueCollection { { "Title", "Onaylanan" } }, admin, new PostedFiles { { "Photo", "foto.png", Photo } });
            ListManager.UpdateAndApproveListItem(list.TableName, second.ContentId, Db.Turkish, new NameValueCollection { { "Title", "Onaylanan" } }, Db.Admin,
                new PostedFiles { { "Photo", "foto3.png", new byte[] { 5, 6 } }, { "Document", "son.txt", Encoding.UTF8.GetBytes("Son rapor") } });
            context.Response.Write(list.Id + "|" + added.ContentId + "|" + string.Join(";", missing.Alerts.Select(a => a.Message)) + "|" + second.ContentId);
        }
    }

    /// <summary>
    /// The files of a posted form, as ASP.NET hands them to the layer: each file's stream is read once
    /// and stays at its end; closing it does not dispose it.
    /// </summary>
    public class PostedFiles : HttpFileCollectionBase
    {
        private readonly Dictionary<string, HttpPostedFileBase> _files = new Dictionary<string, HttpPostedFileBase>();

        public override HttpPostedFileBase this[string name] => _files.TryGetValue(name, out var file) ? file : null;

        public override int Count => _files.Count;

        public void Add(string field, string fileName, byte[] data) => _files.Add(field, new PostedFile(fileName, data));

        public class PostedFile : HttpPostedFileBase
        {
            private readonly string _fileName;
            private readonly byte[] _data;
            private readonly Stream _stream;

            public PostedFile(string fileName, byte[] data)
            {
                _fileName = fileName;
                _data = data;
                _stream = new UploadStream(data);
            }

            public override string FileName => _fileName;
            public override int ContentLength => _data.Length;
            public override Stream InputStream => _stream;
            public override void SaveAs(string filename) => File.WriteAllBytes(filename, _data);
        }

        private class UploadStream : MemoryStream
        {
            public UploadStream(byte[] data) : base(data) { }

            protected override void Dispose(bool disposing) { }
        }
    }
}
