/*
 * Maps a pinnable note on an archived document to the "archiv_notes" table and reports each real
 * property change through PropertyChanged. All properties write through SetProperty, which
 * compares with object.Equals, stores the value and notifies using the caller's property name. Ids
 * are Guids, except the int company id.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels.Archive
{
    [Table("archiv_notes")]
    public class ArchiveNote : BaseModel, INotifyPropertyChanged
    {
        private Guid _id;
        private int _firmaId;
        private Guid _userId;
        private Guid _documentId;
        /// <summary>
        /// Unlike the other text fields, the title starts as null, so Title returns null until it
        /// is assigned.
        /// </summary>
        private string _title = null!;
        private string _text = string.Empty;
        private string _author = string.Empty;
        private DateTime _createdAt;
        private DateTime _updatedAt;
        private bool _isPinned;

        /// <summary>
        /// The false flag keeps Id out of insert payloads, leaving the key to the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set => SetProperty(ref _firmaId, value);
        }

        [Column("user_id")]
        public Guid UserId
        {
            get => _userId;
            set => SetProperty(ref _userId, value);
        }

        [Column("document_id")]
        public Guid DocumentId
        {
            get => _documentId;
            set => SetProperty(ref _documentId, value);
        }

        [Column("title")]
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        [Column("text")]
        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        [Column("author")]
        public string Author
        {
            get => _author;
            set => SetProperty(ref _author, value);
        }

        [Column("created_at")]
        public DateTime CreatedAt
        {
            get => _createdAt;
            set => SetProperty(ref _createdAt, value);
        }

        [Column("updated_at")]
        public DateTime UpdatedAt
        {
            get => _updatedAt;
            set => SetProperty(ref _updatedAt, value);
        }

        [Column("is_pinned")]
        public bool IsPinned
        {
            get => _isPinned;
            set => SetProperty(ref _isPinned, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// This is protected so that derived classes can raise notifications for their own
        /// properties. With CallerMemberName, a call from a property fills in that property's name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Returns true only when the value changed. Object.Equals boxes value types such as Guid
        /// and DateTime for the comparison, and because it is static it handles a null storage
        /// without throwing.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
