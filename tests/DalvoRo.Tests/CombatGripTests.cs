using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class CombatGripTests
{
    [Theory]
    [InlineData(true)]   // a grip with its own pose fills its missing poses from it
    [InlineData(false)]  // a grip with none takes the hand's default pose
    public void AGripMissingItsPosesIsRepairedBeforeTheGameScoresIt(bool ownPose)
    {
        HostFixture.BeginBehindTheLock();
        Hand hand = GameWorld.LocalRig.physicsRig.rightHand;
        HandPose previous = hand.Animator.defaultHandPose, handDefault = new HandPose(), gripPose = new HandPose();
        hand.Animator.defaultHandPose = handDefault;
        var grip = new GameObject("Grip").AddComponent<TargetGrip>();
        grip.transform.position = hand.transform.position;
        grip.defaultGripDistance = 0.2f;
        grip.priority = 1f;
        if (ownPose) grip.handPose = gripPose;
        try
        {
            Assert.True(grip.ValidateGripScore(hand) > 0f);
            HandPose expected = ownPose ? gripPose : handDefault;
            Assert.Same(expected, grip.handPose);
            Assert.Same(expected, grip._normalHandPose);
            Assert.Same(expected, grip.handPoseOnFlippedPrimaryAxis);
        }
        finally
        {
            hand.Animator.defaultHandPose = previous;
            UnityEngine.Object.Destroy(grip.gameObject);
        }
    }
}
