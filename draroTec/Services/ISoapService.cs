using System.Collections.Generic;
using System.Threading.Tasks;
using draroTec.Model.DatabaseItems;

namespace draroTec.Services
{
    /// <summary>
    /// The app's own messages and usage-statistics web service.
    /// </summary>
    public interface ISoapService
    {
        /// <summary>
        /// Never null: an empty list when the service cannot be reached.
        /// </summary>
        Task<List<BelmetecMessage>> GetMessages();

        /// <summary>
        /// Fire-and-forget; it never throws.
        /// </summary>
        void SaveUsedTool(int toolId, string param = "");
    }
}
