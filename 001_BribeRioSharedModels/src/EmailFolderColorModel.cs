/*
 * Maps a row of the EmailFolderColor table to a Postgrest model that links one folder path of one
 * account (KontoId) within a FirmaId to a color key. Each setter stores the value and raises
 * PropertyChanged with the property's own name, so bound views update on every change.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Supabase.Postgrest.Attributes.Table("EmailFolderColor")]
public class EmailFolderColorModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    /// <summary>
    /// The false argument keeps the id out of insert payloads.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    private int firmaId;
    [Column("firma_id")] public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    private int kontoId;
    [Column("konto_id")] public int KontoId { get => kontoId; set { kontoId = value; OnPropertyChanged(nameof(KontoId)); } }

    /// <summary>
    /// FolderPath and ColorKey have no initializer, so they stay null until set, unlike the string
    /// fields of EmailKonto, which start as empty strings.
    /// </summary>
    private string folderPath;
    [Column("folder_path")] public string FolderPath { get => folderPath; set { folderPath = value; OnPropertyChanged(nameof(FolderPath)); } }

    private string colorKey;
    [Column("color_key")] public string ColorKey { get => colorKey; set { colorKey = value; OnPropertyChanged(nameof(ColorKey)); } }

    private DateTime updatedAt;
    [Column("updated_at")] public DateTime UpdatedAt { get => updatedAt; set { updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); } }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
