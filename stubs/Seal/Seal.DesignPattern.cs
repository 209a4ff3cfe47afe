// Stand-in for the maker's library Seal.DesignPattern (no registry serves it): a worker run in
// stages, one call of Run() a tick.
using System;

namespace Seal.DesignPattern
{
    /// <summary>
    /// Runs the stages Previous, Work and Exit in turn (Start, Execute, Exit each). After
    /// WorkExecute the step set by setNextStep is called once a tick until it is null. The three
    /// exits set the result and go straight to the Exit stage; the run ends once Terminated is set.
    /// </summary>
    public abstract class MessageWorker
    {
        public enum EWorkerResult { NONE, OK, CANCELED, ERROR, ABORTED }

        private const int StepStage = 5;
        private const int ExitStage = 7;

        private int stage;
        private Action nextStep;

        public EWorkerResult WorkerResult { get; protected set; }
        public bool Terminated { get; protected set; }
        public bool Canceled { get; set; }

        public abstract int getTotalVolume();
        public abstract int getProcessedVolume();

        protected abstract void PreviousStart();
        protected abstract void PreviousExecute();
        protected abstract void PreviousExit();
        protected abstract void WorkStart();
        protected abstract void WorkExecute();
        protected abstract void WorkExit();
        protected abstract void ExitStart();
        protected abstract void ExitExecute();
        protected abstract void ExitExit();

        /// <summary>
        /// One tick: runs the next stage method, or the current step.
        /// </summary>
        public void Run()
        {
            if (Terminated) return;
            switch (stage++)
            {
                case 0: PreviousStart(); break;
                case 1: PreviousExecute(); break;
                case 2: PreviousExit(); break;
                case 3: WorkStart(); break;
                case 4: WorkExecute(); break;
                case StepStage:
                    if (nextStep != null)
                    {
                        stage = StepStage;
                        nextStep();
                    }
                    break;
                case 6: WorkExit(); break;
                case ExitStage: ExitStart(); break;
                case 8: ExitExecute(); break;
                case 9: ExitExit(); break;
            }
        }

        protected void setNextStep(Action step)
        {
            nextStep = step;
        }

        protected void SuccessfullyExit()
        {
            exit(EWorkerResult.OK);
        }

        protected void ErrorExit()
        {
            exit(EWorkerResult.ERROR);
        }

        protected void AbortExit()
        {
            exit(EWorkerResult.ABORTED);
        }

        private void exit(EWorkerResult result)
        {
            WorkerResult = result;
            nextStep = null;
            stage = ExitStage;
        }
    }
}
