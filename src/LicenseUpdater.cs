/*
 * Runs the license update as a staged MessageWorker. The Previous stage reloads the license
 * through Checker.Checker and decides whether an update check is attempted at all, and the Work
 * stage installs doCheckUpdate as the next step. The update then proceeds through steps handed to
 * setNextStep and through completion events of the LicenseChecker. doCheckUpdate asks whether an
 * update is needed and parks on doWait; onCheckNeedUpdateFinished either ends the worker or
 * schedules doUpdate, whose result arrives in onUpdateFinished. Progress is ProcessedVolume out of
 * TotalVolume, and ErrorMessage and Updated expose the outcome.
 */
using System;
using Seal.Slogger;
using System.Windows.Forms;
using System.Diagnostics;
using Sealed;
using System.Net.Http;
using System.Security.AccessControl;
using Seal.DesignPattern;

namespace Sealed
{
	public class LicenseUpdater : MessageWorker
	{
		private Int32	TotalVolume;
		private Int32	ProcessedVolume;

		private LicenseChecker Checker;
		private SscLogger	Logger;

		/// <summary>
		/// Created in doCheckUpdate and resumed in doUpdate; Stopwatch.Start after Stop keeps the
		/// accumulated time, so the timeout in doWait covers both requests together.
		/// </summary>
		private Stopwatch Timer;

		public bool Updated { get; private set; }
		public string ErrorMessage { get; private set; }

		public LicenseUpdater(LicenseChecker checker)
		{
			Logger = checker.Logger;
			// Progress has three units: one when PreviousExecute passes its checks, one when an
			// update is reported as needed, and one when the update finishes. Every early-exit
			// path jumps straight to 3.
			TotalVolume = 3;
			ProcessedVolume = 0;
			Terminated = false;

			Checker = checker;
			Updated = false;
			Timer = null;
		}
		#region MessageWorker作り込み関数

		public override int getTotalVolume()
		{
			return TotalVolume;
		}

		public override int getProcessedVolume()
		{
			return ProcessedVolume;
		}

		protected override void PreviousStart()
		{
			WorkerResult = EWorkerResult.NONE;
			Logger?.debugLog("LicenseUpdater::PreviousStart");
		}

		protected override void PreviousExecute()
		{
			Logger?.debugLog("LicenseUpdater::PreviousExecute");
			// A failed read leaves isOk false, so the checks below are skipped and the worker
			// exits successfully without running the update check.
			bool isOk = Checker.Checker.Read();    // 常にファイルから読み込む
			if (isOk)
			{
				// 有効性を確認
				SsActivationCode code = new SsActivationCode(Checker.Checker.License.Data.ActivationCode);
				if (!code.Enabled)
				{
					Logger?.statementLog("license prev check:invalid activation code");
					isOk = false;
				}
				else if (code.NoConnect)
				{
					Logger?.statementLog("license prev check:no connect to server");
					isOk = false;
				}
				else if (Checker.Checker.updateChecked())
				{
					// If Checker.Checker reports that the update was already checked, the check is
					// not repeated in this run.
					isOk = false;
				}
			}

			// Passing all checks moves ProcessedVolume from 0 to 1.
			if (isOk)
			{
				++ProcessedVolume;
			}
			else
			{
				// 更新ダイアログを表示しない
				ProcessedVolume = TotalVolume;
				SuccessfullyExit();
			}
		}

		protected override void PreviousExit()
		{
			Logger?.debugLog("LicenseUpdater::PreviousExit");
			EPeriod p = Checker.Checker.License.Data.Period;
			bool isLock = Checker.Checker.License.Data.SettingLock;
			// A license with EPeriod.Daily and SettingLock false is finished here with full
			// progress and a successful exit. Any other period, or a locked setting, leaves the
			// worker running.
			if (p == EPeriod.Daily && isLock == false)
			{
				ProcessedVolume = TotalVolume;
				SuccessfullyExit();
			}
		}

		protected override void WorkStart()
		{
			Logger?.debugLog("LicenseUpdater::WorkStart");
		}

		protected override void WorkExecute()
		{
			Logger?.debugLog("LicenseUpdater::WorkExecute");
			this.setNextStep(doCheckUpdate);
		}

		protected override void WorkExit()
		{
			Logger?.debugLog("LicenseUpdater::WorkExit");
		}

		protected override void ExitStart()
		{
			Logger?.debugLog("LicenseUpdater::ExitStart");
		}

		protected override void ExitExecute()
		{
			Logger?.debugLog("LicenseUpdater::ExitExecute");
		}

		protected override void ExitExit()
		{
			Logger?.debugLog("LicenseUpdater::ExitExecute");

			// A worker that reached OK but was canceled reports CANCELED; any other result is kept
			// as it is.
			if (WorkerResult == EWorkerResult.OK && Canceled)
				WorkerResult = EWorkerResult.CANCELED;

			// Terminated also stops doWait from checking the timeout.
			Terminated = true;
		}
		#endregion
		#region 更新用メッソド

		private void doCheckUpdate()
		{
			Logger?.statementLog("license working :start checking need to update");
			// The handler is attached before CheckNeedUpdate so it is in place when the request
			// finishes; it removes itself when it runs.
			Checker.CheckNeedUpdateFinished += onCheckNeedUpdateFinished;
			Checker.CheckNeedUpdate();
			Timer = new Stopwatch();
			Timer.Start();
			this.setNextStep(doWait);
		}

		private void doWait()
		{
			// Processes pending Windows messages while the worker waits for a completion event.
			Application.DoEvents();

			if (Terminated == false && Timer != null)
			{
				TimeSpan ts = Timer.Elapsed;
				// The check uses TimeSpan.Seconds, the seconds component of the elapsed time. Once
				// that is above MAX_WAIT_SECONDS (10), for example 11, the worker aborts with a
				// timeout message.
				if (Sealed.MAX_WAIT_SECONDS < ts.Seconds)
				{
					Logger?.statementLog("license working :Update license timeouted.");
					ErrorMessage = "Update license timeouted.";
					AbortExit();
				}
			}
		}

		// 要更新状態確認
		private void onCheckNeedUpdateFinished(object sender, CheckNeedUpdateEventArgs e)
		{
			// Unsubscribing first keeps a later request from invoking this handler a second time.
			Checker.CheckNeedUpdateFinished -= onCheckNeedUpdateFinished;
			Logger?.debugLog("LicenseUpdater::onCheckNeedUpdateFinished");
			// Stopping keeps the elapsed total, so doUpdate can resume it.
			Timer?.Stop();
			// A non-empty message means the check failed, and NeedUpdate is not consulted.
			if (string.IsNullOrEmpty(e.Message) == false)
			{
				Logger?.statementLog("license working :response error : "+ e.Message);
				this.setNextStep(null);
				ErrorMessage = e.Message;
				ErrorExit();
				return;
			}

			if(e.NeedUpdate == true)
			{
				Logger?.statementLog("license working :Need to update!");
				// doUpdate replaces doWait as the next step, and ProcessedVolume goes from 1 to 2.
				this.setNextStep(doUpdate);
				++ProcessedVolume;	// 更新が必要な場合暫定的にここで処理完了とする
			}
			else	// 要更新状態でないので更新ダイアログを抑止する
			{
				Logger?.debugLog("license working :No need to update.");
				this.setNextStep(null);
				ProcessedVolume = TotalVolume;
				SuccessfullyExit();
			}
		}

		// 動作環境から要求されているライセンスの更新
		private void doUpdate()
		{
			Logger?.statementLog("license updating:start to update!");
			Checker.UpdateFinished += onUpdateFinished;
			// Resubmits the activation code and mail stored in the license data that
			// PreviousExecute read.
			this.Checker.UpdateActivationCode(Checker. Checker.License.Data.ActivationCode, Checker.Checker.License.Data.Mail);
			Timer.Start();
			this.setNextStep(doWait);
		}

		// ライセンス更新終了
		private void onUpdateFinished(object sender, SealedEventArgs e)
		{
			Logger?.statementLog("license updating:finished to update!");
			Checker.UpdateFinished -= onUpdateFinished;
			// An error exits through ErrorExit, with the message kept in ErrorMessage. Success
			// sets WorkerResult to OK and Updated to true, bringing ProcessedVolume from 2 to 3.
			if (string.IsNullOrEmpty(e.Message) == false)
			{
				Logger?.statementLog("license updater: error by "+ e.Message);
				ErrorMessage = e.Message;
				ErrorExit();
			}
			else
			{
				this.WorkerResult = EWorkerResult.OK;
				Logger?.statementLog("license updating:update finished!");
				Updated = true;
				++ProcessedVolume;
			}
			// In both cases null replaces doWait as the next step.
			this.setNextStep(null);
		}
		#endregion
	}
}
