/*
 * Builds shared scene pieces for the toon look: a WorldEnvironment with a custom sky material and
 * optional fog, a shadow-casting directional sun, and a camera-attached quad carrying an edge-ink
 * material. Each call returns a new node. The caller places the environment and sun in the scene,
 * while AddInk parents its quad to the given camera itself.
 */
using Godot;
using Ixvolor.Game.Art;

namespace Ixvolor.Game.Scenery;

public static class Stage
{
	// Environment for the toon sky: flat ambient color, no sky reflections,
	// linear tonemap so colors stay true, optional exponential fog.
	public static WorldEnvironment MakeEnvironment(float ambient = 0.26f, float fog = 0.0035f, Vector3? millDir = null, float smog = 0.35f, float cloud = 0.45f, Color? fogColor = null)
	{
		// A null millDir falls back to local -z before being passed by name with smog and cloud
		// cover.
		var skyMat = Mats.Custom("sky", ("mill_dir", millDir ?? new Vector3(0, 0, -1)), ("smog", smog), ("cloud_cover", cloud));
		// Fog is on only when density is above zero, so fog 0 disables it.
		var env = new Environment
		{
			BackgroundMode = Environment.BGMode.Sky,
			Sky = new Sky { SkyMaterial = skyMat, ProcessMode = Sky.ProcessModeEnum.Quality, RadianceSize = Sky.RadianceSizeEnum.Size32 },
			AmbientLightSource = Environment.AmbientSource.Color,
			AmbientLightColor = Colors.White,
			AmbientLightEnergy = ambient,
			ReflectedLightSource = Environment.ReflectionSource.Disabled,
			TonemapMode = Environment.ToneMapper.Linear,
			FogEnabled = fog > 0,
			FogMode = Environment.FogModeEnum.Exponential,
			FogLightColor = fogColor ?? new Color(0.84f, 0.84f, 0.84f),
			FogDensity = fog,
			FogSkyAffect = 0,
			FogSunScatter = 0,
		};
		return new WorldEnvironment { Environment = env };
	}

	/// <summary>
	/// Default pitch -52 aims the light downward, and yaw turns it about the vertical axis.
	/// </summary>
	public static DirectionalLight3D MakeSun(float energy = 0.78f, float pitchDeg = -52, float yawDeg = 35)
	{
		return new DirectionalLight3D
		{
			LightEnergy = energy,
			ShadowEnabled = true,
			ShadowBlur = 0.4f,
			DirectionalShadowMaxDistance = 90,
			DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
			LightAngularDistance = 0,
			RotationDegrees = new Vector3(pitchDeg, yawDeg, 0),
		};
	}

	public static MeshInstance3D AddInk(Camera3D cam, float widthPx = 1.3f)
	{
		var mat = Mats.Custom("edges", ("width_px", widthPx));
		// ExtraCullMargin keeps this camera-bound quad from being culled, and shadow casting is
		// off so it never shades the scene.
		var q = new MeshInstance3D
		{
			Name = "Ink",
			Mesh = new QuadMesh { Size = new Vector2(2, 2) },
			MaterialOverride = mat,
			ExtraCullMargin = 16384,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			Layers = 1,
		};
		// One unit out along -z, the direction a Camera3D faces.
		q.Position = new Vector3(0, 0, -1);
		cam.AddChild(q);
		return q;
	}
}
