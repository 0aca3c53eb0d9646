/*
 * Declares how folder colors are listed and set, where a color is addressed by account id plus
 * folder path and given as a color key string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailFolderColorRepository
    {
        Task<IReadOnlyList<EmailFolderColorModel>> GetColorsAsync();
        Task SetColorAsync(int kontoId, string folderPath, string colorKey);
    }
}
