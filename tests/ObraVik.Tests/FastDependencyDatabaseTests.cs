/*
 * Checks that FastDependencyDatabase records survive Save and a reload from file, and the cases
 * that make a database invalid. xUnit makes a new instance for each test, so every test writes its
 * own temporary file, and Dispose deletes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using FenteRel;
using Xunit;

namespace ObraVik.Tests
{
    public class FastDependencyDatabaseTests : IDisposable
    {
        readonly string _File = Path.GetTempFileName();
        public void Dispose() => File.Delete(_File);

        [Fact]
        public void RecordsSurviveSaveAndLoadAndAppend()
        {
            var t1 = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var db = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Compiler);
            db.AddRecord("/src/a.c", t1);
            db.Save(_File, false, false);
            var more = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Linker);
            more.AddRecord("/src/b.h", t1.AddDays(1));
            // Saving with true as the second argument appends to the earlier save, so the file
            // holds both records and both source flags.
            more.Save(_File, true, false);

            var loaded = new FastDependencyDatabase(_File);
            Assert.True(loaded.IsValid);
            Assert.Equal(FastDependencyDatabase.DependencyRecordSource.Compiler | FastDependencyDatabase.DependencyRecordSource.Linker, loaded.PresentSourcesAndFlags);
            Assert.Equal(t1, loaded.AllData.Single(kv => kv.Key == "/SRC/A.C".ToLowerInvariant()).Value);
            Assert.Equal(2, loaded.AllData.Count());
        }

        [Fact]
        public void AStepThatNeverFinishedForcesARebuild()
        {
            var db = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Compiler);
            db.AddRecord("/src/a.c", DateTime.UtcNow);
            db.Save(_File, false, false);

            // After one MarkDirty the file loads as invalid and empty, without the HasErrors flag.
            FastDependencyDatabase.MarkDirty(_File, true);
            var dirty = new FastDependencyDatabase(_File);
            Assert.False(dirty.IsValid);
            Assert.Empty(dirty.AllData);
            Assert.Equal(0, (int)(dirty.PresentSourcesAndFlags & FastDependencyDatabase.DependencyRecordSource.HasErrors));

            // A second MarkDirty on a file that is already dirty sets HasErrors.
            FastDependencyDatabase.MarkDirty(_File, true);
            Assert.NotEqual(0, (int)(new FastDependencyDatabase(_File).PresentSourcesAndFlags & FastDependencyDatabase.DependencyRecordSource.HasErrors));
        }

        [Fact]
        public void ConflictingTimestampsAndForeignFilesAreInvalid()
        {
            var db = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Compiler);
            db.AddRecord("/src/a.c", new DateTime(2020, 1, 1));
            // The same path in another letter case with a different time makes the database
            // invalid, so paths compare without regard to case.
            db.AddRecord("/SRC/A.C", new DateTime(2021, 1, 1));
            Assert.False(db.IsValid);

            // Text in another format loads as an invalid database rather than throwing.
            File.WriteAllText(_File, "not a dependency file at all");
            Assert.False(new FastDependencyDatabase(_File).IsValid);
        }
    }
}
