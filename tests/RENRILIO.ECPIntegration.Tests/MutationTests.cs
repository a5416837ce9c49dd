/*
 * Exercises the mutation store in two layers: the repository from TestData.NewRepository, and the
 * MutationRepository wrapper that turns its outcomes into alert codes. Each test builds a fresh
 * repository and store, so nothing carries over between tests. Sets are built by Set and compared
 * through Content, so dictionary order never affects an assertion. The tests cover merging versus
 * replacing, reads before and after a save, the passport records left in the store, and how bad
 * input is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ECPLib.Common.Patient.Models;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Models.Mutations;
using ValteVik.Genes;
using Xunit;

namespace RENRILIO.ECPIntegration.Tests
{
    public class MutationTests
    {
        /// <summary>
        /// Every key gets a new Mutation with the same value. An empty keys array gives an empty
        /// set, which the refusal test relies on. A repeated key makes ToDictionary throw.
        /// </summary>
        private static ModelMutations Set(string id, string value, params string[] keys) => new()
        {
            Id = id,
            Mutations = keys.ToDictionary(k => k, _ => new Mutation { value = value })
        };

        /// <summary>
        /// Sorting by key makes the result independent of insertion order: a set with keys b then
        /// a, both "old", gives "a=old,b=old".
        /// </summary>
        private static string Content(ModelMutations set)
            => string.Join(",", set.Mutations.OrderBy(m => m.Key).Select(m => m.Key + "=" + m.Value.value));

        [Fact]
        public async Task AddMutations_merges_with_the_stored_set_the_new_mutation_winning_and_cancels_the_previous_passport()
        {
            var (repository, store) = TestData.NewRepository();
            await repository.AddMutations(42, Set("42", "old", "a", "b"));

            // Merge trace: stored {a=old, b=old} plus new {b=new, c=new}. a comes from the stored
            // set, b is taken from the new set, and c is added, so the result is
            // "a=old,b=new,c=new".
            var merged = await repository.AddMutations(42, Set("42", "new", "b", "c"));

            Assert.Equal("a=old,b=new,c=new", Content(merged));
            Assert.Equal("a=old,b=new,c=new", Content(await repository.GetMutations(42)));
            // The store keeps both passport records for uid 42: the first save is now Canceled and
            // the second is Active, in that order.
            Assert.Equal(new[] { RENRILIODataStatus.Canceled, RENRILIODataStatus.Active },
                (await store.GetPatientsRecordsByEntity(42, ConverterConstants.ECPGenePassport)).Select(r => r.Status));
            // A set whose Mutations is null is refused with ArgumentException instead of being
            // merged as empty.
            await Assert.ThrowsAsync<ArgumentException>(() => repository.AddMutations(42, new ModelMutations { Mutations = null }));
        }

        [Fact]
        public async Task AddMutations_with_replace_keeps_only_the_new_set()
        {
            var (repository, _) = TestData.NewRepository();
            await repository.AddMutations(42, Set("42", "old", "a", "b"));

            // With the replace flag set, the stored a=old is dropped instead of merged.
            await repository.AddMutations(42, Set("42", "new", "b", "c"), true);

            Assert.Equal("b=new,c=new", Content(await repository.GetMutations(42)));
        }

        [Fact]
        public async Task GetMutations_and_CheckGenPassport_before_and_after_a_passport_is_saved()
        {
            var (repository, _) = TestData.NewRepository();

            // Before any save, GetMutations returns an empty set rather than null, and its Id is
            // "42" even though the uid asked for is 420119.
            var none = await repository.GetMutations(420119);
            Assert.Equal(("42", 0), (none.Id, none.Mutations.Count));
            Assert.False(await repository.CheckGenPassport(420119));

            // The uid argument and the set's own Id are separate inputs; here the set's Id "42"
            // differs from the uid 420119.
            await repository.AddMutations(420119, Set("42", "v", "a"));
            Assert.Equal("a=v", Content(await repository.GetMutations(420119)));
            Assert.True(await repository.CheckGenPassport(420119));
        }

        [Fact]
        public async Task MutationRepository_inserts_merge_then_select_returns_the_set_of_that_uid()
        {
            var (repository, _) = TestData.NewRepository();
            // The wrapper runs over the same repository, so a save through either one is seen by
            // both.
            var mutations = new MutationRepository(repository);

            // InsertUpdateAsync returns null on success; the refusal test expects a non-null
            // result for bad input.
            Assert.Null(await mutations.InsertUpdateAsync(Set("42", "old", "a", "b")));
            var result = await mutations.InsertUpdateReturnResultAsync(Set("42", "new", "b"));
            var selected = await mutations.SelectAsync(42);

            Assert.Equal(("200", "a=old,b=new"), (result.Alert.Code, Content(result.ModelMutations)));
            Assert.Equal(("200", "a=old,b=new"), (selected.Alert.Code, Content(selected.ModelMutations)));
            // uid 0 is answered with a "400" alert instead of an empty set.
            Assert.Equal("400", (await mutations.SelectAsync(0)).Alert.Code);
        }

        [Fact]
        public async Task MutationRepository_InsertReplaceAsync_replaces_the_set()
        {
            var (repository, _) = TestData.NewRepository();
            var mutations = new MutationRepository(repository);
            await mutations.InsertUpdateAsync(Set("42", "old", "a", "b"));

            Assert.Equal("200", (await mutations.InsertReplaceAsync(Set("42", "new", "c"))).Code);

            Assert.Equal("c=new", Content((await mutations.SelectAsync(42)).ModelMutations));
        }

        [Fact]
        public async Task MutationRepository_refuses_a_null_or_empty_set_and_an_Id_that_is_not_a_uint()
        {
            var mutations = new MutationRepository(TestData.NewRepository().repository);
            // The four bad inputs are a null set, a set with no mutations, a negative Id and a
            // non-numeric Id. Neither of the last two parses as a uint.
            var bad = new List<ModelMutations> { null, Set("42", "v"), Set("-5", "v", "a"), Set("abc", "v", "a") };

            foreach (var set in bad)
            {
                Assert.NotNull(await mutations.InsertUpdateAsync(set));
                Assert.Equal("400", (await mutations.InsertUpdateReturnResultAsync(set)).Alert.Code);
            }
            // InsertReplaceAsync differs on the empty set: it accepts it with "200", while the
            // other three still get "400". Task.WhenAll keeps the order of bad, so the codes line
            // up with the inputs.
            Assert.Equal(new[] { "400", "200", "400", "400" }, await Task.WhenAll(bad.Select(async s => (await mutations.InsertReplaceAsync(s)).Code)));
        }

        [Fact]
        public async Task MutationRepository_CheckGenPassportAsync_drops_the_library_with_WithLib()
        {
            var (repository, _) = TestData.NewRepository();
            var mutations = new MutationRepository(repository);
            await mutations.InsertUpdateAsync(Set("42", "v", "a"));

            // The set saved under 42 is found by uid 42, and with the second argument true also by
            // uid 420119. uid 43 gives false, and 9999 with true gives a "500" alert instead of a
            // result.
            var check = await mutations.CheckGenPassportAsync(42);
            Assert.Equal((true, "200"), (check.Result, check.Alert.Code));
            Assert.True((await mutations.CheckGenPassportAsync(420119, true)).Result);
            Assert.False((await mutations.CheckGenPassportAsync(43)).Result);
            Assert.Equal("500", (await mutations.CheckGenPassportAsync(9999, true)).Alert.Code);
        }
    }
}
