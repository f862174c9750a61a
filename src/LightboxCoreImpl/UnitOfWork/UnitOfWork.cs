/*
 * Scopes a batch of repository edits. Construction starts a watching ChangeSet for the project,
 * Commit stops watching and passes the set to the optional helper, and Cancel stops watching and
 * reverts the recorded changes.
 */
using LightboxCore;
using System;

namespace LightboxCoreImpl.UnitOfWork
{
	public class UnitOfWork: IDisposable
	{
		private bool disposedValue;
		private String _strLightboxProjectId = null;
		private IChangesCommitHelper _helper = null;
		/// <summary>
		/// Records whether Commit or Cancel has run, which decides whether Dispose must cancel.
		/// </summary>
		private enum eStatus
		{
			kNothing,
			kCommitted,
			kCancelled,
		}
		private eStatus _status = eStatus.kNothing;

		public ChangeSet Changes { get; set; }
		public UnitOfWork(String strLightboxProjectId)
		{
			_strLightboxProjectId = strLightboxProjectId;
			Changes = new ChangeSet(_strLightboxProjectId, true);
		}
		public UnitOfWork(String strLightboxProjectId, IChangesCommitHelper helper): this(strLightboxProjectId)
		{
			_helper = helper;
		}
		public void Commit()
		{
			Changes.StopWatching();
			if (_helper != null)
			{
				_helper.CommitChanges(_strLightboxProjectId, Changes);
			}
			_status = eStatus.kCommitted;
		}
		public void Cancel()
		{
			Changes.StopWatching();
			Changes.UndoChanges();
			_status = eStatus.kCancelled;
		}
		/// <summary>
		/// Disposing without a prior Commit or Cancel cancels, reverting the recorded changes;
		/// later Dispose calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (_status == eStatus.kNothing)
				{
					Cancel();
				}
				disposedValue = true;
			}
		}
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}	
}
