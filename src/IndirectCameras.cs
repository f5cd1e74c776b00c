/*
 * Marks a camera for the indirect renderer and holds an optional calibration asset for it. The
 * camera registers itself with the renderer singleton on enable and unregisters on disable, in
 * edit mode too, and its early execution order runs this before default-order scripts. The
 * calibration asset's four settings are packed into one Vector4 per camera, which CameraData
 * stores and reads back.
 */
using UnityEngine;

namespace DraroTia.FoliageRendering
{
	[HelpURL("https://vendor.example/category/assets/")]
	[RequireComponent(typeof(Camera))]
	[ExecuteAlways]
	[DefaultExecutionOrder(-150)]
	public class IndirectCamera : MonoBehaviour {

		private Camera _camera;
		public Camera Camera {
			get
			{
				// Cached after the first lookup; RequireComponent keeps a Camera on the same
				// GameObject.
				if(_camera == null) {
					_camera = GetComponent<Camera>();
				}
				return _camera;
			}
		}
		[SerializeField, Tooltip("Optional Calibration data object will modify how this Camera Renders while using the Indirect Renderer.")]
		private IndirectCameraCalibration _optionalCalibration;

		public IndirectCameraCalibration OptionalCalibration { get{ return _optionalCalibration;} }

		private void OnEnable() {
			// Registration happens only if the renderer already exists when this component
			// enables; otherwise nothing is registered here.
			if (IndirectRenderer.hasInstance) {
				IndirectRenderer.instance.RegisterCamera(this);
			}
		}

		private void OnDisable() {
			if (IndirectRenderer.hasInstance) {
				IndirectRenderer.instance.UnregisterCamera(this);
			}
		}
	}
	
	[HelpURL("https://vendor.example/category/assets/")]
	[CreateAssetMenu(fileName = "Camera Calibration", menuName = "FoliageRenderer/Camera Calibration")]
	public class IndirectCameraCalibration : ScriptableObject {

		[SerializeField, Tooltip("Opts out of culling and rendering shadows for a Camera in the Culling Shader.")]
		private bool _skipShadows;
		
		[SerializeField, Tooltip("Multiplies Shadow Distance calculations by this value in the Culling Shader.  Leave at 1.0 for no change.")]
		private float _shadowRangeMultiplier = 1.0f;
		
		[SerializeField, Tooltip("Adds this value to the Lod Bias when calculating draws in the Culling Shader.")]
		private float _lodBiasOffset;

		[SerializeField, Tooltip("Assigns the GL.invertCulling property to true in OnPreRender and back to its prior state in OnPostRender when true.")]
		private bool _invertCulling;

		public bool SkipShadows { get{ return _skipShadows;} }
		public float ShadowRangeMultiplier { get{ return _shadowRangeMultiplier; } }
		public float LodBiasOffset { get{ return _lodBiasOffset; } }
		public bool InvertCulling { get { return _invertCulling; } }
		
		
		public static Vector4 ConvertCalibrationToCameraData(IndirectCameraCalibration calibration) {
			// The defaults mean no change: shadows kept, range multiplier 1, no bias offset,
			// culling not inverted.
			Vector4 result = new Vector4(0f,1f,0f,0f);
			if (calibration != null) {
				// Booleans become 1 or 0, which CameraData reads back by comparing x and w with 1.
				result.x = calibration.SkipShadows ? 1 : 0;
				result.y = calibration.ShadowRangeMultiplier;
				result.z = calibration.LodBiasOffset;
				result.w = calibration.InvertCulling ? 1 : 0;
			}
			return result;
		}
	}
}
