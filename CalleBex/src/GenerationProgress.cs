using System;

namespace CalleBex
{
    /// <summary>
    /// Прогресс долгих фаз генерации: ключ текущей фазы, число завершённых
    /// единиц работы и общий объём работы фазы. Событие Changed вызывается
    /// синхронно из того же потока, в котором идёт работа фазы.
    ///
    /// Отмена: RequestCancel только помечает запрос; вызывающий код сам
    /// проверяет IsCancellationRequested в удобных для прерывания местах.
    /// </summary>
    public sealed class GenerationProgress
    {
        /// <summary>
        /// volatile so that a cancel request set from another thread is seen by the loop that polls
        /// IsCancellationRequested, without a lock.
        /// </summary>
        private volatile bool _cancelRequested;

        /// <summary>Ключ текущей фазы. Меняется при переходе к следующей фазе
        /// через BeginPhase.</summary>
        public string PhaseKey { get; private set; }

        /// <summary>Число единиц работы, завершённых в текущей фазе.</summary>
        public int Completed { get; private set; }

        /// <summary>Число единиц работы в текущей фазе (устанавливается BeginPhase,
        /// не меньше 0).</summary>
        public int Total { get; private set; }

        /// <summary>Пользователь запросил отмену.</summary>
        public bool IsCancellationRequested
        {
            get { return _cancelRequested; }
        }

        /// <summary>Вызывается при любом изменении состояния прогресса (смена фазы,
        /// продвижение Completed).</summary>
        public event Action<GenerationProgress> Changed;

        /// <summary>Только помечает запрос отмены.</summary>
        public void RequestCancel()
        {
            _cancelRequested = true;
        }

        /// <summary>Переходит к следующей фазе: задаёт ключ фазы, её Total и
        /// сбрасывает счётчик завершённых.</summary>
        public void BeginPhase(string phaseKey, int total)
        {
            PhaseKey = phaseKey;
            // A negative total is stored as 0, and 0 means the size is unknown. Report and Advance
            // then do not cap Completed.
            Total = Math.Max(0, total);
            Completed = 0;
            RaiseChanged();
        }

        /// <summary>Точно задаёт число завершённых единиц работы в текущей фазе
        /// (при Total > 0 обрезается сверху до Total).</summary>
        public void Report(int completed)
        {
            // The value is capped only when Total is positive. For example, with Total 10,
            // Report(15) stores 10; with Total 0 it stores 15.
            Completed = Total > 0 ? Math.Min(completed, Total) : completed;
            RaiseChanged();
        }

        /// <summary>Увеличивает счётчик на единицу, не выходя за Total
        /// (если Total > 0).</summary>
        public void Advance()
        {
            // Changed is raised even when the cap leaves Completed unchanged.
            if (Total <= 0 || Completed < Total)
            {
                Completed++;
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            // Handlers run synchronously in the reporting thread. An exception thrown by a handler
            // propagates into the phase that reported.
            Changed?.Invoke(this);
        }
    }
}
