/*
 * Tests the SymbolRepository singleton under concurrent writes. A background loop keeps replacing
 * one symbol for 300 ms while the test thread looks it up by name and counts every miss. A rename
 * then checks that the old name is dropped from the name lookup.
 */
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;
using BriveTra.Trading.Symbols;

namespace GARVARIA.Tests.Library;

/// <summary>The symbol store that every tick updates while the program looks symbols up by name.</summary>
[Collection("Singletons")]
public class SymbolRepositoryTests
{
    [Fact]
    public async Task A_symbol_stays_found_by_name_while_ticks_update_it_and_a_rename_drops_the_old_name()
    {
        var repository = SymbolRepository.Instance;
        var id = new SymbolId(901);
        repository.AddOrUpdate(new Symbol { Id = id, Name = "TICKSYM" });
        try
        {
            // The token cancels itself after 300 ms. That ends the writer loop, and the reader
            // loop stops once the task completes.
            using var stop = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            var ticks = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested) repository.Update(new Symbol { Id = id, Name = "TICKSYM", Bid = 1 });
            });
            // A null result means the symbol briefly vanished from the name lookup during an
            // update, and the test allows none.
            int misses = 0;
            while (!ticks.IsCompleted)
                if (repository.GetByName("TICKSYM") == null) misses++;
            await ticks;
            Assert.Equal(0, misses);

            repository.AddOrUpdate(new Symbol { Id = id, Name = "RENAMED" });
            Assert.Null(repository.GetByName("TICKSYM"));
            // Looking up "renamed" finds "RENAMED", so name lookups ignore case.
            Assert.Equal(id, repository.GetByName("renamed")!.Id);
        }
        finally
        {
            // Removing in finally keeps symbol 901 out of the shared singleton even when an assert
            // fails.
            repository.Remove(id);
        }
    }
}
