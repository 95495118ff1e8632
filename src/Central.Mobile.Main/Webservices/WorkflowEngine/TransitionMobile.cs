/*
 * One transition request, usable in DoManyTransitions, made of a transition id, a token id and
 * extra props. The constructors without props set an empty array, so TransitionProps is non-null
 * unless a caller passes null. The parameterless form leaves TransitionId null and TokenId 0.
 */
using System;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class TransitionMobile
    {
        public string TransitionId { get; set; }
        public int TokenId { get; set; }
        public Object[] TransitionProps { get; set; }

        public TransitionMobile(string aTransitionId, int aTokenId, Object[] aTransitionProps)
        {
            TransitionId = aTransitionId;
            TokenId = aTokenId;
            TransitionProps = aTransitionProps;
        }

        public TransitionMobile(string aTransitionId, int aTokenId)
        {
            TransitionId = aTransitionId;
            TokenId = aTokenId;
            TransitionProps = new Object[] { };
        }

        public TransitionMobile()
        {
            TransitionProps = new Object[] { };
        }
    }
}
