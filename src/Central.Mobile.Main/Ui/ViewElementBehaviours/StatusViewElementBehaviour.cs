/*
 * Fetches the workflow transitions for the current token, keeps the ones flagged for the work-log
 * status list, and tracks which one is selected. OnVisible fetches the list on a background task.
 * GetStatusTransition and GetTransitionType wait briefly for that task through the UI-supplied
 * SleepAction before reading the selection. The fetch, those getters and SetTransition all take
 * SelectedTransitionLock around the selection. A transition chosen before the list arrives is
 * remembered by id and applied when the fetch completes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class StatusViewElementBehaviour : ViewElementBehaviour
    {
        private string _initialTransitionId = string.Empty;

        public Action<double> SleepAction { get; set; }
        public Action UpdateAndRefresh { get; set; }

        public object SelectedTransitionLock { get; set; } = new object();

        public Task<List<WorkflowTransitionMobile>> TransitionFetch { get; set; }
        public WorkflowTransitionMobile SelectedTransition { get; set; }
        public List<WorkflowTransitionMobile> Transitions { get; set; }

        public override bool ShouldShow()
        {
            return true;
        }

        public override bool CanGetData()
        {
            return true;
        }

        /// <summary>
        /// Reads the first property named transition_is_visible_in_work_log_status_change and
        /// accepts "true" in any letter case. A transition without that property is hidden.
        /// </summary>
        public bool IsVisibleInStatusList(WorkflowTransitionMobile transition)
        {
            foreach (var pair in transition.Properties)
            {
                if (pair.Key != "transition_is_visible_in_work_log_status_change") continue;

                return pair.Value.ToLower().Equals("true");
            }

            return false;
        }

        public override void OnVisible()
        {
            // Skips the fetch when a list already exists, such as one restored by Load. After a
            // failed fetch Transitions stays null, so the next call tries again.
            if (Transitions != null) return;

            TransitionFetch = Task.Run(() =>
            {
                var workflow = Context.GetWorkflowObject().GetWorkflow();
                // When the key is absent, config is null, and that null becomes the value of the
                // ignore_guards property.
                Services.GlobalConfig.TryGetValue(workflow + ".StatusChangeIgnoreGuards", out var config);
                
                var ignoreGuardsProperty = Services.WorkflowEngine.GetNewWorkflowProperty(null, null);
                ignoreGuardsProperty.Name = "ignore_guards";
                ignoreGuardsProperty.Value = config;

                ReturnValue<List<WorkflowTransitionMobile>> transitions = null;
                var attempts = 0;
                // attempts++ < 3 allows at most three calls, and the loop stops early at the first
                // result without errors.
                while ((transitions == null || transitions.HasErrors()) && attempts++ < 3)
                {
                    transitions =
                        Services.WorkflowEngine.GetTransitions(Context.GetWorkflowObject().GetTokenId(), ignoreGuardsProperty);
                }

                if (transitions == null || transitions.HasErrors())
                {
                    // After three failed attempts the app is marked offline and the task yields
                    // null.
                    Services.CentralInstance.SetOnline(false);
                    return null;
                }

                Transitions = new List<WorkflowTransitionMobile>();

                foreach (var transition in transitions.GetValue())
                {
                    if (!IsVisibleInStatusList(transition)) continue;
                    
                    Transitions.Add(transition);
                }

                if (Transitions.Count > 0)
                {
                    lock (SelectedTransitionLock)
                    {
                        // A pending id from SetTransition takes priority. If no transition matches
                        // it, the first visible transition is picked, unless
                        // mobile.autoSelectFirstTransition is configured as false.
                        if (_initialTransitionId != string.Empty)
                        {
                            foreach (var transition in Transitions)
                            {
                                if (transition.Id != _initialTransitionId) continue;
                                SelectedTransition = transition;
                                break;
                            }
                        }

                        if (SelectedTransition == null)
                        {
                            var autoSelectFirst = true;
                            var autoSelectString = "true";
                            if (Services.GlobalConfig.TryGetValue("mobile.autoSelectFirstTransition", out autoSelectString))
                            {
                                autoSelectFirst = Convert.ToBoolean(autoSelectString);
                            }

                            if (autoSelectFirst)
                            {
                                SelectedTransition = Transitions[0];
                            }
                        }
                    }
                }

                // UpdateAndRefresh is invoked on the background thread, and it is invoked even
                // when no transition is visible.
                UpdateAndRefresh?.Invoke();
                return Transitions;
            });
        }

        /// <summary>
        /// Polls up to 100 times, each time asking SleepAction for 0.01, so SleepAction must be set
        /// whenever a fetch may still be running. After that it returns the selection as it stands,
        /// or "" when nothing is selected.
        /// </summary>
        public string GetStatusTransition()
        {
            double maxWaitTime = 1;
            double waitTime = 0;
            while (TransitionFetch != null && !TransitionFetch.IsCompleted && waitTime < maxWaitTime)
            {
                waitTime += 0.01;
                SleepAction(0.01);
            }

            lock (SelectedTransitionLock)
            {
                if (SelectedTransition != null)
                {
                    return SelectedTransition.Id;
                }

                return "";
            }
        }

        /// <summary>
        /// Waits in the same way as GetStatusTransition, then returns the selection's
        /// transition_type property, or an empty string.
        /// </summary>
        public string GetTransitionType()
        {
            double maxWaitTime = 1;
            double waitTime = 0;
            while (TransitionFetch != null && !TransitionFetch.IsCompleted && waitTime < maxWaitTime)
            {
                waitTime += 0.01;
                SleepAction(0.01);
            }

            lock (SelectedTransitionLock)
            {
                if (SelectedTransition != null && SelectedTransition.Properties.ContainsKey("transition_type"))
                {
                    return SelectedTransition.Properties["transition_type"];
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// A null argument clears the selection. Otherwise, if the list is loaded, the matching
        /// list entry (not the argument itself) becomes the selection and the view refreshes; an id
        /// with no match changes nothing. Before the list loads, only the id is stored, for
        /// OnVisible to apply.
        /// </summary>
        public void SetTransition(WorkflowTransitionMobile transition)
        {
            if (transition == null)
            {
                lock (SelectedTransitionLock)
                {
                    SelectedTransition = null;
                }

                return;
            }

            if (Transitions != null)
            {
                foreach (var t in Transitions)
                {
                    if (t.Id != transition.Id) continue;
                    lock (SelectedTransitionLock)
                    {
                        SelectedTransition = t;
                    }

                    UpdateAndRefresh?.Invoke();
                    return;
                }
            }
            else
            {
                _initialTransitionId = transition.Id;
            }
        }

        /// <summary>
        /// Saving the pending id, the selection and the list lets OnVisible skip the fetch after
        /// Load whenever a list was saved.
        /// </summary>
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutString("InitialTransitionId", _initialTransitionId);
            saver.PutSerializable(nameof(SelectedTransition), SelectedTransition);
            saver.PutSerializable(nameof(Transitions), Transitions);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialTransitionId = loader.GetString("InitialTransitionId");
            SelectedTransition = loader.GetSerializable<WorkflowTransitionMobile>(nameof(SelectedTransition));
            Transitions = loader.GetSerializable<List<WorkflowTransitionMobile>>(nameof(Transitions));
        }

        public override void Reset()
        {
            base.Reset();
            _initialTransitionId = string.Empty;
            SelectedTransition = null;
            Transitions = null;
        }
    }
}
