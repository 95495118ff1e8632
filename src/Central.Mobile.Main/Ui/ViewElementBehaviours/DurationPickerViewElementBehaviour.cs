/*
 * Holds a duration for a picker element and reports it as whole minutes stepped by MinuteInterval.
 * GetTotalMinutes is the read path, while Save and Load keep the span as ticks under the
 * "TimeSpan" key, together with the interval.
 */
using System;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class DurationPickerViewElementBehaviour : ViewElementBehaviour
    {
        public TimeSpan TimespanToShow { get; set; }
        public int MinuteInterval { get; set; } = 1;


        #region Unique part methods
        /// <summary>
        /// Spans under one minute return 0. Otherwise the total minutes go to RoundUpMinutes with
        /// the given interval, or with MinuteInterval when none is given.
        /// </summary>
        public int GetTotalMinutes(int? aInterval = null)
        {
            if (this.TimespanToShow.TotalMinutes >= 1)
            {
                return this.TimespanToShow.TotalMinutes.RoundUpMinutes(aInterval ?? this.MinuteInterval);
            }

            return 0;
        }

        #endregion
        #region Abstract methods

        public override bool ShouldShow()
        {   
            return true;
        }

        public override bool CanGetData()
        {
            return true;
        }
        #endregion

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutLong("TimeSpan", TimespanToShow.Ticks);
            saver.PutInt(nameof(MinuteInterval), MinuteInterval);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            TimespanToShow = new TimeSpan(loader.GetLong("TimeSpan"));
            // Both keys are read unconditionally, so Load expects state that Save wrote.
            MinuteInterval = loader.GetInt(nameof(MinuteInterval));
        }

        public override void Reset()
        {
            base.Reset();

            TimespanToShow = default(TimeSpan);
            MinuteInterval = 1;
        }
        #endregion
    }
}
