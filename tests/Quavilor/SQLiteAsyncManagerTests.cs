using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quavilor.Data.SQLite;
using Quavilor.Data.SQLite.Extensions.Attributes;
using SQLite.Net.Attributes;
using Xunit;

namespace Quavilor.Tests.Quavilor
{
    public class SQLiteAsyncManagerTests
    {
        public class Parcel
        {
            [PrimaryKey]
            public Guid Id { get; set; }
            public string Title { get; set; }

            /// <summary>
            /// CascadeInsert makes InsertWithChildren store the Files rows too, and CascadeRead
            /// fills them back in on GetWithChildren.
            /// </summary>
            [OneToMany(CascadeOperations = CascadeOperation.CascadeRead | CascadeOperation.CascadeInsert)]
            public List<ParcelFile> Files { get; set; }
        }

        public class ParcelFile
        {
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }

            /// <summary>
            /// Links each file to its Parcel row by the parent's Guid key.
            /// </summary>
            [ForeignKey(typeof(Parcel))]
            public Guid ParcelId { get; set; }

            /// <summary>
            /// Reading a file fills Parent; this side has no insert cascade.
            /// </summary>
            [ManyToOne(CascadeOperations = CascadeOperation.CascadeRead)]
            public Parcel Parent { get; set; }

            public string Path { get; set; }
        }

        // The manager keeps one connection for the process, opened on the first path it is given.
        private static readonly string DatabasePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavilor-sqlite-" + Guid.NewGuid().ToString("N") + ".db");

        private static async Task<Parcel> StoreParcel(params string[] paths)
        {
            // Both tests call this, so creating tables that already exist must still report
            // success.
            Assert.True(await SQLiteAsyncManager.CreateTable<Parcel>(DatabasePath));
            Assert.True(await SQLiteAsyncManager.CreateTable<ParcelFile>(DatabasePath));
            var parcel = new Parcel { Id = Guid.NewGuid(), Title = "photos", Files = paths.Select(p => new ParcelFile { Path = p }).ToList() };
            Assert.True(await SQLiteAsyncManager.InsertWithChildren(parcel, DatabasePath));
            return parcel;
        }

        [Fact]
        public async Task InsertWithChildren_StoresTheRowAndItsChildren_WhichReadBackWithTheirLinks()
        {
            Parcel stored = await StoreParcel("a.jpg", "b.jpg");

            Parcel read = await SQLiteAsyncManager.GetWithChildren<Parcel>(stored.Id, DatabasePath);
            Assert.Equal("photos", read.Title);
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, read.Files.Select(f => f.Path).OrderBy(p => p));
            // Each child points back to the very parent instance that was read, not to a second
            // copy.
            Assert.All(read.Files, f => Assert.Same(read, f.Parent));

            // Both tests share one database file, so rows are filtered to this parcel.
            List<ParcelFile> files = (await SQLiteAsyncManager.ToList<ParcelFile>(DatabasePath)).Where(f => f.ParcelId == stored.Id).ToList();
            Assert.Equal(2, files.Count);
            Assert.All(files, f => Assert.Equal("photos", f.Parent.Title));
        }

        [Fact]
        public async Task Delete_RemovesOneRowOrAListOfRowsFromTheFile()
        {
            Parcel stored = await StoreParcel("c.jpg", "d.jpg", "e.jpg");
            // Counted before deleting, since the other test's rows may also be in the shared file.
            int parcels = await SQLiteAsyncManager.GetCount<Parcel>(DatabasePath);
            List<ParcelFile> files = (await SQLiteAsyncManager.GetWithChildren<Parcel>(stored.Id, DatabasePath)).Files;

            Assert.True(await SQLiteAsyncManager.Delete(files[0], DatabasePath));
            Assert.Equal(2, (await SQLiteAsyncManager.GetWithChildren<Parcel>(stored.Id, DatabasePath)).Files.Count);

            // Deleting a list returns how many rows went, here 2.
            Assert.Equal(2, await SQLiteAsyncManager.Delete(files.Skip(1).ToList(), DatabasePath));
            Assert.Empty((await SQLiteAsyncManager.GetWithChildren<Parcel>(stored.Id, DatabasePath)).Files);

            Assert.True(await SQLiteAsyncManager.Delete(stored, DatabasePath));
            Assert.Null(await SQLiteAsyncManager.GetWithChildren<Parcel>(stored.Id, DatabasePath));
            Assert.Equal(parcels - 1, await SQLiteAsyncManager.GetCount<Parcel>(DatabasePath));
        }
    }
}
