/*
 * Checks that the project's JSON serializer singleton reads the four strong id types from a bare
 * number, a quoted number, or an object whose value property is spelled in either case. It also
 * checks that the ids are written back as bare numbers and work as dictionary keys.
 */
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Core.Models.ValueObject;
using Json = BriveTra.Infrastructure.Serialization.JsonSerializer;

namespace GARVARIA.Tests.Library;

public class StrongIdJsonTests
{
    private static readonly Json Serializer = Json.Instance;

    [Theory]
    [InlineData("17")]
    [InlineData("\"17\"")]
    [InlineData("{\"value\":17}")]
    [InlineData("{\"Value\":\"17\"}")]
    public void Ids_ReadFromNumberStringOrWrappedObject(string json)
    {
        // Every input form has to work for each of the four id types, so if any one type lacks
        // handling for a form, this test fails.
        Assert.Equal(17UL, Serializer.Deserialize<AccountId>(json).Value);
        Assert.Equal(17UL, Serializer.Deserialize<TicketId>(json).Value);
        Assert.Equal(17UL, Serializer.Deserialize<SymbolId>(json).Value);
        Assert.Equal(17UL, Serializer.Deserialize<ClientId>(json).Value);
    }

    [Fact]
    public void Ids_AreWrittenAsNumbers()
    {
        var position = new Position { Id = new TicketId(17), AccountId = new AccountId(7), ClientId = new ClientId(3), SymbolId = new SymbolId(5) };
        string json = Serializer.Serialize(position);
        // The trailing comma pins the value as an unquoted, unwrapped number that is followed
        // straight away by the next property.
        Assert.Contains("\"Id\":17,", json);
        Assert.Contains("\"AccountId\":7,", json);
        Assert.Contains("\"ClientId\":3,", json);
        Assert.Contains("\"SymbolId\":5,", json);
    }

    [Fact]
    public void Ids_WorkAsDictionaryKeys()
    {
        var map = new Dictionary<SymbolId, string> { [new SymbolId(17)] = "EURUSD" };
        string json = Serializer.Serialize(map);
        // JSON object names must be strings, so the key is written as "17" and read back into a
        // SymbolId.
        Assert.Equal("{\"17\":\"EURUSD\"}", json);

        var back = Serializer.Deserialize<Dictionary<SymbolId, string>>(json)!;
        Assert.Equal("EURUSD", back[new SymbolId(17)]);
    }
}
