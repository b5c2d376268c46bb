using Fragmentation;
using Stand;
using UnityEngine;
using Xunit;

// The game is one world: tests take it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The wreck's rigid-body maths (Body in Fragmentation.cs) on a craft of two parts.
    public class BodyTests : Flights
    {
        Vessel TwoParts()
        {
            Game.EnterFlight(new World());
            return Example.Scene.Craft("two", new[] { "tank", "engine" }, Vector3.up * 100f, Vector3.up, Vector3.zero);
        }

        [Fact]
        public void A_push_through_the_centre_of_mass_turns_nothing_and_one_off_it_does()
        {
            Vessel v = TwoParts();
            var body = new Body();
            Assert.True(body.Of(v));
            Assert.Equal(body.M, body.MassAlong(body.C, Vector3.right), 3);
            body.Push(body.C, Vector3.right * body.M);
            Assert.Equal(1f, body.V.x, 3);
            Assert.True(body.W.sqrMagnitude < 1e-8f);

            Vector3 side = body.C + Vector3.up * 1.5f;
            Assert.True(body.MassAlong(side, Vector3.right) < body.M);
            body.Push(side, Vector3.right * body.M);
            Assert.True(body.W.magnitude > 0.1f);
            // The spin is about the axis square to the lever and the push.
            Assert.True(Mathf.Abs(Vector3.Dot(body.W.normalized, Vector3.forward)) > 0.99f);
        }

        [Fact]
        public void Commit_hands_the_change_to_each_part_as_one_rigid_body()
        {
            Vessel v = TwoParts();
            var body = new Body();
            body.Of(v);
            Vector3 v0 = body.V, w0 = body.W;
            body.Push(body.C + Vector3.up, Vector3.right * body.M);
            body.Commit(v, v0, w0);
            foreach (Part p in v.parts)
            {
                Vector3 expected = body.V + Vector3.Cross(body.W, p.rb.worldCenterOfMass - body.C);
                Assert.Equal(expected.x, p.rb.velocity.x, 3);
                Assert.Equal(expected.y, p.rb.velocity.y, 3);
                Assert.Equal(body.W.z, p.rb.angularVelocity.z, 3);
            }
            // Parts above and below the centre of mass move differently once the wreck spins.
            Assert.NotEqual(v.parts[0].rb.velocity.x, v.parts[1].rb.velocity.x, 2);
        }
    }
}
