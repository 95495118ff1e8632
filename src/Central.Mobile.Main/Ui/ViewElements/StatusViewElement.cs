/*
 * Picks the transition a form performs. CreateView gives the behaviour a sleep action and
 * RefreshLater as its update callback. Fill shows the behaviour's transitions, or none while
 * TransitionFetch is still running, and selects the current one by id. The list behind the picker
 * is kept in _transitions, so picker indexes map to transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The transition a form performs, picked from the token's transitions that show in the work log's status list.
    public class StatusViewElement : InputViewElement<StatusViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();
        private List<WorkflowTransitionMobile> _transitions = new List<WorkflowTransitionMobile>();

        protected override string Title()
        {
            return "Status";
        }

        protected override View CreateView()
        {
            // The behaviour gets a blocking sleep of the given number of seconds, and
            // RefreshLater, which refreshes this element on the UI thread.
            Behaviour.SleepAction = seconds => Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Behaviour.UpdateAndRefresh = RefreshLater;
            _picker.SelectedIndexChanged += (s, e) =>
            {
                // Only indexes within _transitions are passed on; -1 from a cleared picker is
                // ignored.
                if (_picker.SelectedIndex >= 0 && _picker.SelectedIndex < _transitions.Count)
                {
                    Edit(() => Behaviour.SetTransition(_transitions[_picker.SelectedIndex]));
                }
            };
            return _picker;
        }

        protected override void Fill()
        {
            WorkflowTransitionMobile selected;
            // SelectedTransition is read once under SelectedTransitionLock, and that copy is used
            // below.
            lock (Behaviour.SelectedTransitionLock)
            {
                selected = Behaviour.SelectedTransition;
            }
            var fetching = Behaviour.TransitionFetch?.IsCompleted == false;
            var transitions = fetching ? new List<WorkflowTransitionMobile>() : Behaviour.Transitions?.ToList() ?? new List<WorkflowTransitionMobile>();
            // Items are rebuilt only when the transition ids change. For example, the list is
            // empty while fetching and is replaced once the fetched ids arrive.
            if (!transitions.Select(t => t.Id).SequenceEqual(_transitions.Select(t => t.Id)))
            {
                _transitions = transitions;
                _picker.Items.Clear();
                transitions.ForEach(t => _picker.Items.Add(t.DisplayName ?? t.Id));
            }
            // No match, or no selected transition, gives -1 and leaves the picker showing nothing.
            _picker.SelectedIndex = _transitions.FindIndex(t => t.Id == selected?.Id);
            _picker.Title = TitleText + (fetching ? " (loading...)" : "");
            _picker.IsEnabled = Behaviour.IsEditable;
        }
    }
}
