/*
 * Declares the offline data operations: listing downloaded extents and inspectorates, browsing
 * regions and a region's inspectorates by region code, starting downloads that report back through
 * IDownloadedExtent callbacks, and normalising an inspectorate name.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using draroTec.Model.OfflineData;

namespace draroTec.Services.OfflineData
{
    public interface IDownloadedExtentsService
    {
        ObservableCollection<BelmetecDownloadedExtent> GetDownloadedExtents();
        ObservableCollection<BelmetecDownloadedInspectorate> GetDownloadedInspectorates();
        ObservableCollection<OfflineRegion> GetRegions();
        ObservableCollection<OfflineInspectorate> GetInspectorates(string regionCode);
        /// <summary>
        /// Success, error and cancellation each have their own callback, and the token stops the
        /// download; DownloadInspectorate takes neither a success callback nor a token.
        /// </summary>
        void DownloadExtent(BelmetecDownloadedExtent extentToDownload, Action<IDownloadedExtent> afterSuccessfulDownload,
            Action<IDownloadedExtent> afterDownloadError, Action<IDownloadedExtent> afterCancellingDownload, bool forUpdate,
            CancellationToken cancellationToken);
        void DownloadInspectorate(BelmetecDownloadedInspectorate inspectorateToDownload, Action<IDownloadedExtent> afterDownloadError,
            Action<IDownloadedExtent> afterCancellingDownload, bool forUpdate);
        string RemovePolishCharsAndSpaces(string inspectorateName);
    }
}
