/*
 * Maps a row of the Debug table to a Postgrest model. Each row is an error record holding a firm
 * id, a user id, a timestamp, a message, a stack trace and a source. Every setter stores its value
 * and raises PropertyChanged unconditionally, with no check for an unchanged value. The full
 * constructor fills all seven values through those setters, so a record can be built in a single
 * call.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    [Table("Debug")]
    public class DebugModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int _firmaId;
        private Guid user_id;
        private DateTime erstelldatum;
        private string message;
        private string stackTrace;
        private string source;

        /// <summary>
        /// The false argument keeps Id out of insert payloads, so a record built with id 0 still
        /// gets its key from the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        /// <summary>
        /// FirmaId and UserId are non-nullable, so an unset value is the type's default and is
        /// still serialized as that value.
        /// </summary>
        [Column("firma_id", NullValueHandling = NullValueHandling.Include)]
        public int FirmaId
        {
            get => _firmaId;
            set
            {
                _firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        [Column("user_id", NullValueHandling = NullValueHandling.Include)]
        public Guid UserId
        {
            get => user_id;
            set
            {
                user_id = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        [Column("erstelldatum", NullValueHandling = NullValueHandling.Include)]
        public DateTime Erstelldatum
        {
            get => erstelldatum;
            set
            {
                erstelldatum = value;
                OnPropertyChanged(nameof(Erstelldatum));
            }
        }

        [Column("Message", NullValueHandling = NullValueHandling.Include)]
        public string Message
        {
            get => message;
            set
            {
                message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        [Column("StackTrace", NullValueHandling = NullValueHandling.Include)]
        public string StackTrace
        {
            get => stackTrace;
            set
            {
                stackTrace = value;
                OnPropertyChanged(nameof(StackTrace));
            }
        }

        [Column("Source", NullValueHandling = NullValueHandling.Include)]
        public string Source
        {
            get => source;
            set
            {
                source = value;
                OnPropertyChanged(nameof(Source));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Newtonsoft uses a public parameterless constructor when one exists, so rows that are
        /// read in are built here and then filled property by property.
        /// </summary>
        public DebugModel()
        {
        }

        /// <summary>
        /// Assigns through the properties rather than the fields. No handler can be attached yet,
        /// so the raised events reach no one during construction.
        /// </summary>
        public DebugModel(int id, int firmaId, Guid userId, DateTime erstelldatum, string message, string stackTrace, string source)
        {
            Id = id;
            FirmaId = firmaId;
            UserId = userId;
            Erstelldatum = erstelldatum;
            Message = message;
            StackTrace = stackTrace;
            Source = source;
        }
    }

}
