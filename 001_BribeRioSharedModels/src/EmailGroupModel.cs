/*
 * Maps a row of the EmailGroup table to a Postgrest model for a named group with a sort order and
 * an optional parent, so groups can be nested by ParentId. Each setter raises PropertyChanged with
 * its property name.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Supabase.Postgrest.Attributes.Table("EmailGroup")]
public class EmailGroupModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    /// <summary>
    /// The false argument keeps the id out of insert payloads.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    private int firmaId;
    [Column("firma_id")] public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    private string name;
    [Column("name")] public string Name { get => name; set { name = value; OnPropertyChanged(nameof(Name)); } }

    private int sortOrder;
    [Column("sort_order")] public int SortOrder { get => sortOrder; set { sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

    /// <summary>
    /// Nullable, so a group whose ParentId is null has no parent and sits at the top level.
    /// </summary>
    private int? parentId;
    [Column("parent_id")] public int? ParentId { get => parentId; set { parentId = value; OnPropertyChanged(nameof(ParentId)); } }

    private DateTime createdAt;
    [Column("created_at")] public DateTime CreatedAt { get => createdAt; set { createdAt = value; OnPropertyChanged(nameof(CreatedAt)); } }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
