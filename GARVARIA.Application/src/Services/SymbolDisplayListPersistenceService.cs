/*
 * Keeps one market-watch list for each client and server as JSON. The caller loads the DTO and
 * passes it to each change method, which changes that object in place, stamps LastUpdated and
 * writes the whole list. Before SetClientId is called, both fields are null, so the file is
 * symbols.json in the default client folder.
 */
using BriveTra.Core.Models.ValueObject;
using GARVARIA.Domain.DTOs;

namespace GARVARIA.Application.Services;

/// <summary>
/// The market-watch symbol list of one client on one server
/// (Clients/&lt;id&gt;/symbols-&lt;server&gt;.json). Each change is saved at once.
/// </summary>
public class SymbolDisplayListPersistenceService
{
    private string? _clientId;
    private string? _server;

    /// <summary>
    /// Unlike the other per-client services, this leaves AppDataStore.CurrentClientId as it is.
    /// </summary>
    public void SetClientId(string? clientId, string? server)
    {
        _clientId = clientId;
        _server = server;
    }

    private string FilePath => Path.Combine(AppDataStore.ClientFolder(_clientId),
        string.IsNullOrWhiteSpace(_server) ? "symbols.json" : $"symbols-{AppDataStore.SafeName(_server)}.json");

    /// <summary>
    /// An empty list when nothing was saved yet.
    /// </summary>
    public async Task<SymbolDisplayListDto> LoadDisplayListAsync() =>
        await AppDataStore.ReadAsync<SymbolDisplayListDto>(FilePath) ?? new SymbolDisplayListDto();

    public Task SaveDisplayListAsync(SymbolDisplayListDto list)
    {
        list.LastUpdated = DateTime.UtcNow;
        return AppDataStore.WriteAsync(FilePath, list);
    }

    public bool SymbolExists(SymbolId symbolId, SymbolDisplayListDto list) =>
        list.Symbols.Any(s => s.SymbolId == symbolId);

    /// <summary>
    /// A symbol whose SymbolId is already listed is neither added again nor renamed, and the list
    /// is saved even then.
    /// </summary>
    public Task AddSymbolAsync(SymbolId symbolId, string symbolName, SymbolDisplayListDto list)
    {
        if (!SymbolExists(symbolId, list))
            list.Symbols.Add(new SymbolDisplayItemDto { SymbolId = symbolId, SymbolName = symbolName });
        return SaveDisplayListAsync(list);
    }

    /// <summary>
    /// Each id is checked against the list as it grows, so an id repeated in the input is added
    /// once.
    /// </summary>
    public Task BulkAddSymbolsAsync(IEnumerable<(SymbolId Id, string Name)> symbols, SymbolDisplayListDto list)
    {
        foreach (var (id, name) in symbols)
        {
            if (!SymbolExists(id, list))
                list.Symbols.Add(new SymbolDisplayItemDto { SymbolId = id, SymbolName = name });
        }
        return SaveDisplayListAsync(list);
    }

    public Task RemoveSymbolAsync(SymbolId symbolId, SymbolDisplayListDto list)
    {
        list.Symbols.RemoveAll(s => s.SymbolId == symbolId);
        return SaveDisplayListAsync(list);
    }

    public Task ClearAllSymbolsAsync(SymbolDisplayListDto list)
    {
        list.Symbols.Clear();
        return SaveDisplayListAsync(list);
    }
}
