/*
 * Builds the master-node status texts from a set of status flags and keeps them in static fields
 * that the properties read. Each UpdateStrings call first resets every text. It then fills them
 * for the online, selection-required, selection-requested or unavailable case and adds any
 * software-version mismatch text. When the flags show a single master, it also recalculates the
 * timed-out state of the remote entries in the table it is given.
 */
namespace Torrimex.Navsuite.ServerStatusTracking
{
	using Torrimex.Navsuite.Common;
	using Torrimex.Toolkit.LanguageTranslation;
	using System.Collections;
	using  System;

	public class MasterStatusStringsHelper
	{
		private static string _SoftwareCompatibityStatus;
		private static string _MasterStatusText;
		private static string _MasterNodeText;
		private static string _ActionText;
		private static string _ContinueButtonText;
		/// <summary>
		/// Captured once at type initialization.
		/// </summary>
		private static string _LocalMachineName = System.Environment.MachineName;

		public static string SoftwareCompatibityStatus
		{
			get { return _SoftwareCompatibityStatus;}
		}
	
		public static string MasterStatusText
		{
			get { return _MasterStatusText;}
		}

		public static string MasterNodeText
		{
			get { return _MasterNodeText;}
		}

		public static string ActionText
		{
			get { return _ActionText;}
		}

		public static string ContinueButtonText
		{
			get { return _ContinueButtonText;}
		}

		public static void UpdateStrings(MasterStatusFlags masterStatusFlags, MasterStatusFlags previousMasterStatusFlags, IDictionary nodeStatusTable)
		{
			_MasterStatusText = "";
			_MasterNodeText = "";
			_SoftwareCompatibityStatus = "";
			_ActionText = "";
			// Defaults to Return so every path leaves a button caption.
			_ContinueButtonText = LT.Get("Return");
		
			if (MasterStatusHelper.IsOnline(masterStatusFlags))
			{
				string masterNode = NodeConfigHelper.Instance.MasterNode;
				// A case-insensitive match appends the this-node marker. For example, master pc1
				// on machine PC1 yields pc1 (THIS NODE) before the IS THE MASTER NODE text.
				if(String.Compare(masterNode, _LocalMachineName, true) == 0)
				{
					masterNode = masterNode + " " + LT.Get("(THIS NODE)");
				}
				_MasterStatusText = masterNode + " " + LT.Get("IS THE MASTER NODE");

				_ContinueButtonText = LT.Get("Return");
			}
			else
			{
				// Checked in order, so only the first matching case among required, requested and
				// unavailable sets the texts.
				if (MasterStatusHelper.IsMasterSelectionRequired(masterStatusFlags))	
				{
					_MasterStatusText = LT.Get("MASTER SELECTION REQUIRED"); 
					_ActionText = LT.Get("PLEASE SELECT A MASTER NODE");
					_ContinueButtonText = LT.Get("Ignore|Conflict");
				}
				else if (MasterStatusHelper.IsMasterSelectionRequestedByAnyNode(masterStatusFlags))
				{
					_MasterStatusText = LT.Get("MASTER SELECTION REQUESTED");
					_ActionText = LT.Get("PLEASE SELECT A MASTER NODE");
					_ContinueButtonText = LT.Get("Cancel|Master|Selection");
				}
				else if (MasterStatusHelper.IsMasterUnvailable(masterStatusFlags))
				{
					_MasterStatusText = LT.Get("MASTER UNAVAILABLE");
					_MasterNodeText = string.Format(LT.Get("{0} IS MASTER"), NodeStatusRegister.Instance.MasterNodeCandidate);
					_ActionText = "";
					_ContinueButtonText = LT.Get("Return");
				}

				// A version message takes the main status line only if no earlier case filled it;
				// otherwise it goes into SoftwareCompatibityStatus. If both version flags are set,
				// the second check sees the first's text and writes to SoftwareCompatibityStatus.
				if (MasterStatusHelper.IsSoftwareTooOld(masterStatusFlags))
				{
					if (_MasterStatusText == "")
					{
						_MasterStatusText = LT.Get("SOFTWARE OLDER THAN SOFTWARE ON MASTER");
						_MasterNodeText = string.Format(LT.Get("{0} IS MASTER"), NodeStatusRegister.Instance.MasterNodeCandidate);
					}
					else
					{
						_SoftwareCompatibityStatus = LT.Get("SOFTWARE OLDER THAN SOFTWARE ON MASTER");
						_MasterNodeText = string.Format(LT.Get("{0} IS MASTER"), NodeStatusRegister.Instance.MasterNodeCandidate);
					}
				}

				if (MasterStatusHelper.IsSoftwareTooNew(masterStatusFlags))
				{
					if (_MasterStatusText == "")
					{
						_MasterStatusText = LT.Get("SOFTWARE NEWER THAN SOFTWARE ON MASTER");
						_MasterNodeText = string.Format(LT.Get("{0} IS MASTER"), NodeStatusRegister.Instance.MasterNodeCandidate);
					}
					else
					{
						_SoftwareCompatibityStatus = LT.Get("SOFTWARE NEWER THAN SOFTWARE ON MASTER");
						_MasterNodeText = string.Format(LT.Get("{0} IS MASTER"), NodeStatusRegister.Instance.MasterNodeCandidate);
					}
				}
			}

			// Runs whether or not the master is online.
			if (MasterStatusHelper.IsSingleMaster(masterStatusFlags))
			{
				// Update the "timed out" status of the remote entries since they may get the 
				// correct status a little bit late.
				if (nodeStatusTable != null)
				{
					// Local-machine entries are skipped. Each value must be a
					// NodeStatusRegisterEntry, because the as-cast result is dereferenced.
					foreach (DictionaryEntry entry in nodeStatusTable)
					{
						NodeStatusRegisterEntry nodeStatusRegisterEntry = entry.Value as NodeStatusRegisterEntry;
						if (nodeStatusRegisterEntry.MachineName != _LocalMachineName)
						{
							nodeStatusRegisterEntry.CalculateTimedOut();
						}
					}
				}
			}
		}
	}
}
