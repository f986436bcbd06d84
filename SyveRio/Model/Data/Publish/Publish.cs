/*
 * Combines two publishers: Publish_EMR writes readable XML holding the first result's tono values,
 * and Publish_Garvanor writes an encrypted copy of the whole dataset. Folder, name and timestamp
 * settings made on this object are forwarded only to the record writer. The full-data writer keeps
 * the folder, name and timestamp rule given at construction. Errors the record writer raises are
 * re-raised as this object's OnError. Each PublishAsync runs the record writer first, then the
 * full-data writer, one after the other.
 */
using ValviTra.Event;
using RockyCommon.Data.Publish;
using System;
using System.Threading.Tasks;

namespace SyveRio.Model.Data.Publish
{
    public class Publish : Publish_Abstract
    {
        private string _fileDirectory;
        public override string FileDirectory
        {
            get
            {
                return _fileDirectory;
            }
            set
            {
                _fileDirectory = value;
                // _publish_EMR is null until the constructor body creates it, so a value set
                // before then is stored here but never passed on.
                if (_publish_EMR != null)
                {
                    _publish_EMR.FileDirectory = value;
                }
            }
        }

        private string _fileName;
        public override string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                if (_publish_EMR != null)
                {
                    _publish_EMR.FileName = value;
                }
            }
        }

        private bool _appendTimestampToFilename;
        public override bool AppendTimestampToFilename
        {
            get
            {
                return _appendTimestampToFilename;
            }
            set
            {
                _appendTimestampToFilename = value;
                if (_publish_EMR != null)
                {
                    _publish_EMR.AppendTimestampToFilename = value;
                }
            }
        }

        private IRockyPublish _publish_EMR;
        /// <summary>
        /// Its OnError is not subscribed, so messages it raises are not relayed to this object's
        /// listeners.
        /// </summary>
        private readonly IRockyPublish _publish_Garvanor;

        public override event EventHandler<EventArgsWrapper<string>> OnError;

        public Publish(string dataFolder_EMR, string dataFolder_Garvanor, string deviceModel) : base(dataFolder_EMR, deviceModel)
        {
            _publish_EMR = new Publish_EMR(dataFolder_EMR, deviceModel, true);
            // Full copies use the model name plus "_Full" as file name and a thirty-day flush
            // time, which CleanupFiles uses to prune older files.
            _publish_Garvanor = new Publish_Garvanor(dataFolder_Garvanor, deviceModel + "_Full", new TimeSpan(30, 0, 0, 0));

            _publish_EMR.OnError += Publish_OnError;
        }

        public override async Task<AccessResult> PublishAsync(object dataset)
        {
            // An empty message is raised before each attempt, so a listener showing the last error
            // has it replaced by a blank one.
            OnError?.Invoke(this, new EventArgsWrapper<string>(""));
            try
            {
                // The inner publishers return a failure result instead of throwing. Both are
                // written whatever the other's outcome, and the first failure is returned.
                var emrResult = await _publish_EMR.PublishAsync(dataset);
                var fullDataResult = await _publish_Garvanor.PublishAsync(dataset);
                // For example, a failed record write with a successful full write returns the
                // record failure; a successful record write returns the full write's result,
                // whatever its status.
                return emrResult.Status != AccessStatus.Success ? emrResult : fullDataResult;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return new AccessResult(AccessStatus.Failure, null, ex);
            }
        }
        
        public void Publish_OnError(object sender, EventArgsWrapper<string> e)
        {
            // Re-raised with this object as sender, so listeners see the combined publisher rather
            // than the inner one.
            OnError?.Invoke(this, new EventArgsWrapper<string>(e.Args));
        }
    }
}
