/*
 * A scene test script that drives the indirect draw manager at runtime and logs each step. Its
 * Start coroutine waits until IndirectDrawManager.instance exists. It then sets manual tree and
 * detail draw distances of 1000 and 20. After that it turns a 1000-unit override on and back off
 * for each tree prototype, then for each detail prototype. Every change is followed by
 * RefreshExistingProvidersByType for the matching DrawType and a five-second pause.
 */
using UnityEngine;
using System.Collections;

namespace DraroTia.FoliageRendering
{
    public class ProgrammaticOverrideTest : MonoBehaviour
    {
        #region Private Fields
        /// <summary>
        /// Created on first use by _Delay and then reused by every pause, so the coroutine
        /// allocates only one WaitForSeconds.
        /// </summary>
        private WaitForSeconds _delay = null;
        #endregion
        #region Private Properties
        private WaitForSeconds _Delay
        {
            get
            {
                if (_delay == null)
                {
                    _delay = new WaitForSeconds(5.0f);
                }

                return _delay;
            }
        }
        #endregion

        #region Coroutines
        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so the yields below spread the test over
        /// many frames.
        /// </summary>
        IEnumerator Start()
        {
            Debug.Log("<color=green>Starting Programmatic Override Test!</color>", this);

            Debug.Log("Waiting for Indirect Draw Manager...", this);
            // Yielding null resumes next frame, so this polls once per frame. If no manager ever
            // appears, the test stays here.
            while (IndirectDrawManager.instance == null)
            {
                yield return null;
            }

            Debug.Log("Indirect Draw Manager Ready!", this);

            Debug.Log("Setting Draw Type : Tree Draw Distance to 1000...", this);
            // The mode is set to Manual before the distance is written. The later step to 20 keeps
            // this mode and changes only the distance.
            IndirectDrawManager.instance.treeDrawType.drawOptions.distanceMode = DrawOptions.DistanceMode.Manual;
            IndirectDrawManager.instance.treeDrawType.drawOptions.maxDrawDistance = 1000;
            // Settings are only changed on the draw type here; this refresh of existing Tree
            // providers is the step that follows every change.
            IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Tree,false,true);

            yield return _Delay;

            Debug.Log("Setting Draw Type : Tree Draw Distance to 20...", this);
            IndirectDrawManager.instance.treeDrawType.drawOptions.maxDrawDistance = 20;
            IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Tree, false, true);

            yield return _Delay;

            Debug.Log("Setting Draw Type : Detail Draw Distance to 1000...", this);
            IndirectDrawManager.instance.detailDrawType.drawOptions.distanceMode = DrawOptions.DistanceMode.Manual;
            IndirectDrawManager.instance.detailDrawType.drawOptions.maxDrawDistance = 1000;
            IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Detail, false, true);

            yield return _Delay;

            Debug.Log("Setting Draw Type : Detail Draw Distance to 20...", this);
            IndirectDrawManager.instance.detailDrawType.drawOptions.maxDrawDistance = 20;
            IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Detail, false, true);

            yield return _Delay;

            // ---- Tree ----
            Debug.Log("Changing Distance per TREE Prototype!", this);
            // The count is read once, so the loop runs over the overrides present at this moment,
            // even across the pauses.
            int treeCount = IndirectDrawManager.instance.treeDrawType.overrides.Count;
            
            for (int i = 0; i < treeCount; i++)
            {
                TreeOverrideOptions options = IndirectDrawManager.instance.treeDrawType.overrides[i];
                // Each prototype takes ten seconds: five with the override on and five after it is
                // turned off.
                options.overrideDrawOptions = true;

                Debug.Log($"Setting Tree Prototype {i} Draw Distance to 1000...", this);
                options.drawOptions.distanceMode = DrawOptions.DistanceMode.Manual;
                options.drawOptions.maxDrawDistance = 1000;
                IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Tree, false, true);

                yield return _Delay;

                // drawOptions keeps Manual and 1000 after this. Only the flag changes before the
                // second refresh.
                options.overrideDrawOptions = false;
                IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Tree, false, true);

                Debug.Log($"Removing Tree Prototype {i} override...", this);

                yield return _Delay;
            }

            // ---- Detail ----
            int detailCount = IndirectDrawManager.instance.detailDrawType.overrides.Count;
            
            // Same on/off sequence as the tree loop, applied to detail overrides and refreshing
            // Detail providers.
            for (int i = 0; i < detailCount; i++)
            {
                DetailOverrideOptions options = IndirectDrawManager.instance.detailDrawType.overrides[i];
                options.overrideDrawOptions = true;

                Debug.Log($"Setting Detail Prototype {i} Draw Distance to 1000...", this);
                options.drawOptions.distanceMode = DrawOptions.DistanceMode.Manual;
                options.drawOptions.maxDrawDistance = 1000;
                IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Detail, false, true);

                yield return _Delay;

                options.overrideDrawOptions = false;
                IndirectDrawManager.instance.RefreshExistingProvidersByType(DrawType.Detail, false, true);

                Debug.Log($"Removing Detail Prototype {i} override...", this);

                yield return _Delay;
            }

            // Total run time is five seconds times (4 + 2 per tree override + 2 per detail
            // override), plus the wait frames. With 3 tree and 2 detail overrides that is 5 × 14 =
            // 70 seconds.
            Debug.Log("<color=yellow>Programmatic Override Test Complete!</color>", this);
        }
        #endregion
    }
}
