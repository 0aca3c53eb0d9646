/*
 * Returns the editor outcome: a change flag and the resulting product image collection.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Extensions.ImageTools.Models;

public sealed class ImageToolsResult
{
    public bool Changed { get; init; }
    public ObservableCollection<ProduktBild> Images { get; init; } = [];
}
