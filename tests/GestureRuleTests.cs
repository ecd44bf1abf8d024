/*
 * Tests the gesture reader, pose lookup and leg solver directly on bare transforms in this
 * process, rather than through the host. Body builds a standing skeleton held in a PoseJogador.
 * Read advances the shared engine clock by 0.02 s before each LeitorGestos.Ler call, so successive
 * reads are one frame apart. The pose and leg tests build their own transform trees and call
 * PoseJogador.De and Pernas.Plantar directly.
 */
using DinguPet;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules the dance rests on, run on bare transforms in this process (one class: the
/// engine's clock is shared).</summary>
public class GestureRuleTests
{
    /// <summary>
    /// Creates a child with worldPositionStays false, so the given coordinates are local to the
    /// parent.
    /// </summary>
    private static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        return t;
    }

    /// <summary>
    /// A rest pose with the root at the origin and no rotation, so local and world positions
    /// coincide. The hands hang at x ±0.25, y 0.9 and the feet sit just above the ground.
    /// </summary>
    private static (Transform root, PoseJogador pose) Body()
    {
        Transform root = new GameObject("player").transform;
        var pose = new PoseJogador
        {
            quadril = Bone(root, "hips", 0f, 0.95f, 0f), peito = Bone(root, "chest", 0f, 1.4f, 0f), cabeca = Bone(root, "head", 0f, 1.65f, 0f),
            ombroE = Bone(root, "shoulder.L", -0.2f, 1.45f, 0f), ombroD = Bone(root, "shoulder.R", 0.2f, 1.45f, 0f),
            maoE = Bone(root, "hand.L", -0.25f, 0.9f, 0.05f), maoD = Bone(root, "hand.R", 0.25f, 0.9f, 0.05f),
            coxaE = Bone(root, "thigh.L", -0.12f, 0.9f, 0f), coxaD = Bone(root, "thigh.R", 0.12f, 0.9f, 0f),
            peE = Bone(root, "foot.L", -0.12f, 0.05f, 0.05f), peD = Bone(root, "foot.R", 0.12f, 0.05f, 0.05f)
        };
        return (root, pose);
    }

    /// <summary>
    /// Advancing the clock first makes Ler's 0.02 s delta match elapsed engine time. The last
    /// argument is passed on as the posing flag.
    /// </summary>
    private static bool Read(LeitorGestos reader, (Transform root, PoseJogador pose) body, out Gestos g, out bool clap, bool pose = false)
    {
        GameLoop.Frame(0.02f);
        return reader.Ler(body.root, body.pose, pose, 0.02f, out g, out clap);
    }

    [Fact]
    public void GesturesAreMirrored_AClapCountsOnce_AStillBodyFreezesUnlessPosing()
    {
        var body = Body();
        var reader = new LeitorGestos();
        Assert.True(Read(reader, body, out _, out _));
        // The right hand is raised above the head.
        body.pose.maoD.localPosition = new Vector3(0.3f, 1.9f, 0.1f);
        Assert.True(Read(reader, body, out Gestos g, out _));
        // The raised right hand reads as a left arm angle of 70 degrees, with the right arm at 0.
        // The reading is mirrored, as seen from facing the player.
        Assert.Equal(70f, g.bracoE, 2);
        Assert.Equal(0f, g.bracoD, 2);

        body.pose.maoE.localPosition = new Vector3(-0.05f, 1.3f, 0.3f);
        body.pose.maoD.localPosition = new Vector3(0.05f, 1.3f, 0.3f);
        // Hands brought 0.1 m apart in front of the chest register one clap. On the next frame the
        // hands are still close together, and no second clap is counted.
        Assert.True(Read(reader, body, out _, out bool clap) && clap);
        body.pose.maoD.localPosition = new Vector3(0.06f, 1.3f, 0.3f);
        Assert.True(Read(reader, body, out _, out clap) && !clap);

        // After 30 more frames with nothing moving, Ler returns false and Congelado is set. A
        // fresh reader given the posing flag keeps returning true after the same wait.
        for (int i = 0; i < 30; i++) Read(reader, body, out _, out _);
        Assert.False(Read(reader, body, out _, out _));
        Assert.True(reader.Congelado);
        var posing = new LeitorGestos();
        for (int i = 0; i < 30; i++) Read(posing, body, out _, out _, true);
        Assert.True(Read(posing, body, out _, out _, true));
    }

    [Fact]
    public void TurnsAddUpPastHalfATurn()
    {
        var body = Body();
        var reader = new LeitorGestos();
        Gestos g = default;
        Transform[] bones = { body.pose.quadril, body.pose.maoE, body.pose.maoD, body.pose.coxaE, body.pose.coxaD };
        Vector3[] rest = System.Array.ConvertAll(bones, b => b.localPosition);
        // Rotates the hips, hands and thighs together in 10 degree steps up to 400 degrees. The
        // accumulated turn must reach -400, so steps past half a turn add up instead of wrapping
        // back.
        for (int step = 0; step <= 40; step++)
        {
            for (int i = 0; i < bones.Length; i++) bones[i].localPosition = Quaternion.AngleAxis(step * 10f, Vector3.up) * rest[i];
            Assert.True(Read(reader, body, out g, out _));
        }
        Assert.Equal(-400f, g.giro, 1);
    }

    [Fact]
    public void PoseIsTheModsHumanoid_ElseTheGamesMetarig_ElseNone()
    {
        var g = new GameObject("player");
        PlayerControllerB player = g.AddComponent<PlayerControllerB>();
        Transform spine = Bone(Bone(g.transform, "metarig", 0f, 0f, 0f), "spine", 0f, 0.95f, 0f);
        Transform chest = Bone(spine, "spine.003", 0f, 0.45f, 0f);
        Bone(chest, "spine.004", 0f, 0.25f, 0f);
        foreach (string side in new[] { "L", "R" })
        {
            Bone(Bone(spine, "thigh." + side, 0f, 0f, 0f), "foot." + side, 0f, -0.9f, 0f);
            Bone(Bone(chest, $"arm.{side}_upper", 0f, 0f, 0f), "hand." + side, 0f, -0.5f, 0f);
        }
        // With no animator, the metarig path is used and its spine bone is returned as the hips.
        Assert.Same(spine, PoseJogador.De(player, null).quadril);

        Animator humanoid = new GameObject("skeleton").AddComponent<Animator>();
        // An animator mapping only the hips still falls back to the metarig.
        humanoid.MapBone(HumanBodyBones.Hips, chest);
        Assert.Same(spine, PoseJogador.De(player, humanoid).quadril);
        Animator full = new GameObject("skeleton").AddComponent<Animator>();
        foreach (HumanBodyBones bone in System.Enum.GetValues(typeof(HumanBodyBones))) full.MapBone(bone, chest);
        // An animator mapping every bone wins, and its hips bone (chest here) is returned.
        Assert.Same(chest, PoseJogador.De(player, full).quadril);

        var bare = new GameObject("bare").AddComponent<PlayerControllerB>();
        Bone(Bone(bare.transform, "spine", 0f, 1f, 0f), "thigh.L", 0f, 0f, 0f);
        // A rig with only a spine and a left thigh yields no pose at all.
        Assert.Null(PoseJogador.De(bare, null));
    }

    [Fact]
    public void LegPlantsItsFootOnTheTarget_OrReachesTowardIt()
    {
        Transform femur = new GameObject("femur").transform;
        // The upper segment is sqrt(0.3² + 0.1²) ≈ 0.316 long. The foot below adds sqrt(0.1² +
        // 0.4²) = sqrt(0.17) ≈ 0.412.
        Transform tibia = Bone(femur, "tibia", 0.3f, 0.1f, 0f);
        Transform foot = Bone(tibia, "foot", 0.1f, -0.4f, 0f);
        var target = new Vector3(0.35f, -0.2f, 0.1f);
        Pernas.Plantar(femur, tibia, foot, target);
        // A reachable target must be hit within 1 mm.
        Assert.True(Vector3.Distance(foot.position, target) < 1e-3f);

        var far = new Vector3(2f, -1f, 0f);
        Pernas.Plantar(femur, tibia, foot, far);
        // Out of reach, the leg straightens fully. Its length is 0.3·sqrt(1.1111) ≈ 0.316 plus
        // sqrt(0.17) ≈ 0.412, about 0.728 from the origin, and it points within half a degree of
        // the target.
        float reach = 0.3f * Mathf.Sqrt(1.1111f) + Mathf.Sqrt(0.17f);
        Assert.Equal(reach, foot.position.magnitude, 2);
        Assert.True(Vector3.Angle(foot.position, far) < 0.5f);
    }
}
