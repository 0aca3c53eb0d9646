/*
 * Adds INotifyPropertyChanged to Supabase models; CallerMemberName supplies the calling property's
 * name when none is passed, and nothing is raised without subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    public abstract class VersandBaseModel : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
