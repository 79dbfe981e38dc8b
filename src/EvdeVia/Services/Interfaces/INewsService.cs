using System.Collections.ObjectModel;
using EvdeVia.Model;

namespace EvdeVia.Services.Interfaces;

public interface INewsService
{
    Task<ObservableCollection<NewsModel>> GetNewsAsync();

    /// <summary>The account's characters as [name, slot] pairs, or null when they can't be had.</summary>
    Task<List<string[]>?> GetCharactersAsync(string accountName, string password);
}
