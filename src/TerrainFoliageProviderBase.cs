using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

#if UNITY_EDITOR
using UnityEditor;
#endif
namespace DraroTia.FoliageRendering
{
	[ExecuteAlways]
	[HelpURL("https://foliage-assets.example/category/assets/")]
	public abstract class TerrainFoliageProviderBase : MonoBehaviour 
	{
        [SerializeField]
        private TerrainTreeProvider _treeProvider = null;
        [SerializeField]
        private TerrainDetailProvider _detailProvider = null;
        [SerializeField]
        private List<IndirectProviderBase> _additionalProviders = new List<IndirectProviderBase>();
                
		private Terrain _terrain = null;
		
		protected RenderTexture albedoTexture;

		public TerrainTreeProvider TreeProvider { get { return _treeProvider; } }
        public TerrainDetailProvider DetailProvider { get { return _detailProvider; } }
        
        public MaterialOptions materialOptions = new MaterialOptions();
        
        public virtual Terrain Terrain 
		{
			get 
			{ 
				if (_terrain == null) 
				{
					_terrain = GetComponent<Terrain>();
				}
				return _terrain;
			}
		}
		
		public RenderTexture AlbedoTexture 
		{ 
			get 
			{ 
				return albedoTexture; 
			} 
		}
		
		private void RenderTerrainAlbedo(int res)
		{
			if (Terrain == null)
			{
				return; 
			}
			if (albedoTexture != null)
			{
				albedoTexture.Release(); 
				DestroyImmediate(albedoTexture);
				albedoTexture = null;
			}
			var splatMaps = Terrain.terrainData.alphamapTextures;
			var terrainLayers = Terrain.terrainData.terrainLayers;
			if (terrainLayers == null || terrainLayers.Length == 0)
			{
                Debug.LogWarning("Terrain has no Paint Layers to Render to Albedo, skipping.", this); 
                return;
			}
            int terrainLayersCount = terrainLayers.Length;
            if (terrainLayersCount > 16 && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3)
            {
                RenderTerrainTwoStage(terrainLayers, splatMaps, terrainLayersCount, res);
                return;
            }
			
			var mat = new Material(terrainLayersCount > 16 ? 
			                       Resources.Load<Shader>("FoliageRendererAlbedoGen") :
			                       Resources.Load<Shader>("FoliageRendererAlbedoGenHalf"));

			var numTiles = new Vector2(Terrain.terrainData.size.x, Terrain.terrainData.size.z);
			                       
			for (int i = 0; i < terrainLayersCount; ++i) 
			{
				var propName = "_Albedo" + i;
				var layer = terrainLayers[i];                           
				if (layer != null) 
				{
					var albedo = layer.diffuseTexture;
					if (albedo != null) 
					{
						mat.SetTexture(propName, albedo);
					}
					mat.SetTextureScale(propName, numTiles / layer.tileSize);
				}
			}
			for (int i = 0; i < splatMaps.Length; ++i) 
			{
                mat.SetTexture("_Control" + i, splatMaps[i]);
			}
			var rt = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);         
			rt.Create();
			RenderTexture.active = rt;
			Graphics.Blit(null, rt, mat); 

			albedoTexture = rt;
			RenderTexture.active = null;
			if (!Application.isPlaying) 
			{
				DestroyImmediate(mat); 
			}
			else 
			{
				Destroy(mat);
			}
		}
		
		private void RenderTerrainTwoStage (
			TerrainLayer[] layers, 
			Texture2D[] splatMaps, 
			int count, 
			int res
		)
		{
            int firstCount = 16; // textures we can pack first pass
            int controlCount = 4; // control maps we can pack first pass
            Shader first = Resources.Load<Shader>("FoliageRendererAlbedoGenHalf");
            Material firstMat = new Material(first);
            Material secondMat = new Material(first);
            Material mergeMat = new Material(Resources.Load<Shader>("FolidateRendererAlbedoGenHalfCombine"));

			var numTiles = new Vector2(Terrain.terrainData.size.x, Terrain.terrainData.size.z);
			                       
			for (int i = 0; i < firstCount; ++i) 
			{
				var propName = "_Albedo" + i;
				var layer = layers[i];                           
				if (layer != null) 
				{
					var albedo = layer.diffuseTexture;
					if (albedo != null) 
					{
						firstMat.SetTexture(propName, albedo);
					}
					firstMat.SetTextureScale(propName, numTiles / layer.tileSize);
				}
			}
            for (int i = 0; i < controlCount; ++i)
			{
                firstMat.SetTexture("_Control" + i, splatMaps[i]);
			}
            var rt0 = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);         
			rt0.Create();
			RenderTexture.active = rt0;
			Graphics.Blit(null, rt0, firstMat); 

            int otherCount = count - firstCount;
            controlCount = splatMaps.Length - controlCount;
            for (int i = 0; i < otherCount; ++i)
            {
                var propName = "_Albedo" + i;
                var layer = layers[i + firstCount];
                if (layer != null)
                {
                    var albedo = layer.diffuseTexture;
                    if (albedo != null)
                    {
                        secondMat.SetTexture(propName, albedo);
                    }
                    secondMat.SetTextureScale(propName, numTiles / layer.tileSize);
                }
            }
            for (int i = 0; i < controlCount; ++i)
            {
                secondMat.SetTexture("_Control" + i, splatMaps[i + 4]);
            }
            var rt1 = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);         
			rt1.Create();
			RenderTexture.active = rt1;
			Graphics.Blit(null, rt1, secondMat);

            mergeMat.SetTexture("_Albedo0", rt0);
            mergeMat.SetTexture("_Albedo1", rt1);
            var merged = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            merged.Create();
            RenderTexture.active = merged;
			Graphics.Blit(null, merged, mergeMat);
			
			albedoTexture = merged;

            RenderTexture.active = null;
            rt0.Release();
            DestroyImmediate(rt0);
			if (!Application.isPlaying) 
			{
                rt1.Release();
				DestroyImmediate(rt1); 
                DestroyImmediate(firstMat);
                DestroyImmediate(secondMat);
                DestroyImmediate(mergeMat);
			}
			else 
			{
                rt1.Release();
				Destroy(rt1);
                Destroy(firstMat);
                Destroy(secondMat);
                Destroy(mergeMat);
            }
        }

        // we generate the albedo texture in a blit shader if it hasn't been
        // generated yet. Lets you use a lot less RAM per terrain, you can have
        // a large albedo, but small splat maps
        public RenderTexture GetAlbedoTexture(int res)
		{
			if (albedoTexture == null || albedoTexture.width != res)
			{
				RenderTerrainAlbedo(res); 
			}
			return albedoTexture; 
		}
		public void Refresh(bool forceImmediate = false) 
		{
			if (_detailProvider != null)
				_detailProvider.Refresh(forceImmediate); 
			if (_treeProvider != null)
				_treeProvider.Refresh(forceImmediate);
            if (_additionalProviders != null)
            {
                int providerCount = _additionalProviders.Count;
                for (int i = 0; i < providerCount; i++)
                {
                    IndirectProviderBase provider = _additionalProviders[i];
                    if (provider != null)
                    {
                        provider.Refresh(forceImmediate);
                    }
                }
            }
		}

		void OnValidate()
		{
			if (materialOptions.albedoMapGeneration != TerrainFoliageProvider.AlbedoGenerationRes.None && AlbedoTexture == null)
			{
				RenderTerrainAlbedo((int)materialOptions.albedoMapGeneration); 
			} 
			else if (materialOptions.albedoMapGeneration == TerrainFoliageProvider.AlbedoGenerationRes.None && AlbedoTexture != null)
			{
				DestroyImmediate(albedoTexture); 
				albedoTexture = null;
			}
		}
		

        
		protected virtual void OnEnable() 
		{
			if (Terrain == null)
			{
				return; 
			}
            Terrain.drawTreesAndFoliage = false;
            if (_treeProvider == null)
            {
                _treeProvider = GetComponent<TerrainTreeProvider>();
                if (_treeProvider == null)
                    _treeProvider = gameObject.AddComponent<TerrainTreeProvider>();
            }
            if (_detailProvider == null)
            {
                _detailProvider = GetComponent<TerrainDetailProvider>();
                if (_detailProvider == null)
                    _detailProvider = gameObject.AddComponent<TerrainDetailProvider>();
            }
            if (_treeProvider != null)
            {
                _treeProvider.OnPreRefresh += OnPreRefreshProvider;
            }
            if (_detailProvider != null)
            {
                _detailProvider.OnPreRefresh += OnPreRefreshProvider;
            }
            if (_additionalProviders != null && _additionalProviders.Count > 0)
            {
                int providerCount = _additionalProviders.Count;
                for (int i = 0; i < providerCount; i++)
                {
                    IndirectProviderBase provider = _additionalProviders[i];
                    if (provider)
                    {
                        provider.OnPreRefresh += OnPreRefreshProvider;
                    }
                }
            }
		}

        protected virtual void OnDisable() 
		{
			if (this == null)
			{
				return; 
			}
			if (Terrain != null)
			{
				Terrain.drawTreesAndFoliage = true; 
			}
			if (_treeProvider != null)
			{
				_treeProvider.OnPreRefresh -= OnPreRefreshProvider;
			}
            if (_detailProvider != null)
            {
                _detailProvider.OnPreRefresh -= OnPreRefreshProvider;
            }
            if (_additionalProviders != null && _additionalProviders.Count > 0)
            {
                int providerCount = _additionalProviders.Count;
                for (int i = 0; i < providerCount; i++)
                {
                    IndirectProviderBase provider = _additionalProviders[i];
                    if (provider)
                    {
                        provider.OnPreRefresh -= OnPreRefreshProvider;
                    }
                }
            }
            if (albedoTexture != null)
            {
                albedoTexture.Release();
                DestroyImmediate(albedoTexture);
                albedoTexture = null;
            }
		}


        public virtual bool AddAdditionalProvider(IndirectProviderBase provider)
        {
            if (_additionalProviders != null && !_additionalProviders.Contains(provider))
            {
                _additionalProviders.Add(provider);
                provider.OnPreRefresh += OnPreRefreshProvider; 
                return true;
            }
            return false;
        }
        
        public virtual bool RemoveAdditionalProvider(IndirectProviderBase provider)
        {
            if (_additionalProviders != null && _additionalProviders.Contains(provider))
            {
                _additionalProviders.Remove(provider);
                provider.OnPreRefresh -= OnPreRefreshProvider;
                return true;
            }
            return false;
        }
        
        public virtual bool ContainsAdditionalProvider(IndirectProviderBase provider)
        {
            if (_additionalProviders != null && _additionalProviders.Contains(provider))
            {
                return true;
            }
            return false;
        }

        protected virtual void OnPreRefreshProvider(IndirectProviderBase provider) 
		{
            if (provider != null)
            {
                SetupMPBForTerrain(provider.PropertyBlock, _terrain);
            }
        }	
        
        static string _TerrainHeightC = "_TerrainHeightC";
        static string _TerrainHeightProvided = "_TerrainHeightProvided";
        static string _TerrainSize = "_TerrainSize"; 
        static string _TerrainPosition = "_TerrainPosition"; 
        
        static string _TerrainHeightUL = "_TerrainHeightUL";
        static string _TerrainHeightUR = "_TerrainHeightUR";
        static string _TerrainHeightU = "_TerrainHeightU";
        static string _TerrainHeightL = "_TerrainHeightL";
        static string _TerrainHeightR = "_TerrainHeightR";
        static string _TerrainHeightBL = "_TerrainHeightBL";
        static string _TerrainHeightB = "_TerrainHeightB";
        static string _TerrainHeightBR = "_TerrainHeightBR";
       
        static string _TerrainNormalProvided = "_TerrainNormalProvided";
        static string _TerrainNormalC = "_TerrainNormalC";
        static string _TerrainNormalUL = "_TerrainNormalUL";
        static string _TerrainNormalUR = "_TerrainNormalUR";
        static string _TerrainNormalU = "_TerrainNormalU";
        static string _TerrainNormalL = "_TerrainNormalL";
        static string _TerrainNormalR = "_TerrainNormalR";
        static string _TerrainNormalBL = "_TerrainNormalBL";
        static string _TerrainNormalB = "_TerrainNormalB";
        static string _TerrainNormalBR = "_TerrainNormalBR";
       
        static string _TerrainAlbedoProvided = "_TerrainAlbedoProvided";
        static string _TerrainAlbedoC = "_TerrainAlbedoC";
        static string _TerrainAlbedoUL = "_TerrainAlbedoUL";
        static string _TerrainAlbedoUR = "_TerrainAlbedoUR";
        static string _TerrainAlbedoU = "_TerrainAlbedoU";
        static string _TerrainAlbedoL = "_TerrainAlbedoL";
        static string _TerrainAlbedoR = "_TerrainAlbedoR";
        static string _TerrainAlbedoBL = "_TerrainAlbedoBL";
        static string _TerrainAlbedoB = "_TerrainAlbedoB";
        static string _TerrainAlbedoBR = "_TerrainAlbedoBR";

        MaterialPropertyBlock SetupMPBForTerrain(MaterialPropertyBlock mpb, Terrain _terrain) 
        {
            if (mpb == null)
            {
                return null;
            }
            mpb.SetInt("_FR", 1);

            if ((materialOptions.extraTextureOptions == null || materialOptions.extraTextureOptions.Count == 0) &&
                !materialOptions.supplyHeightmaps && !materialOptions.supplyNormalmaps && materialOptions.extraDataOptions == null &&
                materialOptions.albedoMapGeneration == TerrainFoliageProvider.AlbedoGenerationRes.None)
            {
                return mpb;
            }

            // Disable nearest neigbors if diagonal neighbor already has data
            bool customUR = false, customUL = false, customDR = false, customDL = false;

            bool hasHeight = materialOptions.supplyHeightmaps;
            bool hasAlbedo = materialOptions.albedoMapGeneration != TerrainFoliageProvider.AlbedoGenerationRes.None;
            int albedoRes = (int) materialOptions.albedoMapGeneration;
            bool hasNormal = materialOptions.supplyNormalmaps;
            
            mpb.SetVector(_TerrainSize, _terrain.terrainData.size);
            mpb.SetVector(_TerrainPosition, _terrain.transform.position);
       
            if (hasHeight)
            {
                mpb.SetFloat(_TerrainHeightProvided, 1.0f);
                mpb.SetTexture(_TerrainHeightC, _terrain.terrainData.heightmapTexture);
            }
            
            if (hasAlbedo)
            {
                mpb.SetFloat(_TerrainAlbedoProvided, 1.0f);
                mpb.SetTexture(_TerrainAlbedoC, GetAlbedoTexture((int)materialOptions.albedoMapGeneration));
            }

			if (hasNormal)
			{
                mpb.SetFloat(_TerrainNormalProvided, 1.0f);
				mpb.SetTexture(_TerrainNormalC, _terrain.normalmapTexture); 
            }
            
            if (_terrain.leftNeighbor != null)
            {
                if (hasHeight)
                {
                    mpb.SetTexture(_TerrainHeightL, _terrain.leftNeighbor.terrainData.heightmapTexture);
                }
                    
                if (hasAlbedo)
                {
                    var pnm = _terrain.leftNeighbor.GetComponent<TerrainFoliageProvider>();
                    if (pnm)
                    {
                        mpb.SetTexture(_TerrainAlbedoL, pnm.GetAlbedoTexture(albedoRes)); 
                    }
                }

                if (hasNormal)
                {
                    mpb.SetTexture(_TerrainNormalL, _terrain.leftNeighbor.normalmapTexture);
                }
                if (_terrain.leftNeighbor.topNeighbor != null)
                {
                    // We don't set UL/UR if the diagonal neighbors have custom sets.
                    customUL = true;
                    if (hasHeight)
                    {
                        mpb.SetTexture(_TerrainHeightUL, _terrain.leftNeighbor.topNeighbor.terrainData.heightmapTexture);
                    }
                    
                    if (hasNormal)
                    {
                        mpb.SetTexture(_TerrainNormalUL, _terrain.leftNeighbor.topNeighbor.normalmapTexture);
                    }
                    
                    if (hasAlbedo)
                    {
                        var pnm = _terrain.leftNeighbor.topNeighbor.GetComponent<TerrainFoliageProvider>();
                        if (pnm)
                        {
                            mpb.SetTexture(_TerrainAlbedoUL, pnm.GetAlbedoTexture(albedoRes)); 
                        }
                    }
                    
                }

                if (_terrain.leftNeighbor.bottomNeighbor != null)
                {
                    customDL = true;
                    if (hasHeight)
                    {
                        mpb.SetTexture(_TerrainHeightBL, _terrain.leftNeighbor.bottomNeighbor.terrainData.heightmapTexture);
                    }
                    
                    if (hasNormal)
                    {
                        mpb.SetTexture(_TerrainNormalBL, _terrain.leftNeighbor.bottomNeighbor.normalmapTexture);
                    }
                    
                    if (hasAlbedo)
                    {
                        var pnm = _terrain.leftNeighbor.bottomNeighbor.GetComponent<TerrainFoliageProvider>();
                        if (pnm)
                        {
                            mpb.SetTexture(_TerrainAlbedoBL, pnm.GetAlbedoTexture(albedoRes)); 
                        }
                    }
                }
            }
            if (_terrain.rightNeighbor != null)
            {
                if (hasHeight)
                {
                    mpb.SetTexture(_TerrainHeightR, _terrain.rightNeighbor.terrainData.heightmapTexture);
                }
                
                if (hasNormal)
                {
                    mpb.SetTexture(_TerrainNormalR, _terrain.rightNeighbor.normalmapTexture);
                }
                
                if (hasAlbedo)
                {
                    var pnm = _terrain.rightNeighbor.GetComponent<TerrainFoliageProvider>();
                    if (pnm)
                    {
                        mpb.SetTexture(_TerrainAlbedoR, pnm.GetAlbedoTexture(albedoRes)); 
                    }

                }
                if (_terrain.rightNeighbor.topNeighbor != null)
                {
                    customUR = true;
                    if (hasHeight)
                    {
                        mpb.SetTexture(_TerrainHeightUR, _terrain.rightNeighbor.topNeighbor.terrainData.heightmapTexture);
                    }
                    
                    if (hasNormal)
                    {
                        mpb.SetTexture(_TerrainNormalUR, _terrain.rightNeighbor.topNeighbor.normalmapTexture);
                    }
                    
                    if (hasAlbedo)
                    {
                        var pnm = _terrain.rightNeighbor.topNeighbor.GetComponent<TerrainFoliageProvider>();
                        if (pnm)
                        {
                            mpb.SetTexture(_TerrainAlbedoUR, pnm.GetAlbedoTexture(albedoRes)); 
                        }
                    }
                }
                if (_terrain.rightNeighbor.bottomNeighbor != null)
                {
                    customDR = true;
                    if (hasHeight)
                    {
                        mpb.SetTexture(_TerrainHeightBR, _terrain.rightNeighbor.bottomNeighbor.terrainData.heightmapTexture);
                    }
                    
                    if (hasNormal)
                    {
                        mpb.SetTexture(_TerrainNormalBR, _terrain.rightNeighbor.bottomNeighbor.normalmapTexture);
                    }
                    
                    if (hasAlbedo)
                    {
                        var pnm = _terrain.rightNeighbor.bottomNeighbor.GetComponent<TerrainFoliageProvider>();
                        if (pnm)
                        {
                            mpb.SetTexture(_TerrainAlbedoBR, pnm.GetAlbedoTexture(albedoRes)); 
                        }
                    }
                }
            }
            if (_terrain.topNeighbor != null)
            {
                if (hasHeight)
                {
                    mpb.SetTexture(_TerrainHeightU, _terrain.topNeighbor.terrainData.heightmapTexture);
                }
                
                if (hasNormal)
                {
                    mpb.SetTexture(_TerrainNormalU, _terrain.topNeighbor.normalmapTexture);
                }
                
                if (hasAlbedo)
                {
                    var pnm = _terrain.topNeighbor.GetComponent<TerrainFoliageProvider>();
                    if (pnm)
                    {
                        mpb.SetTexture(_TerrainAlbedoU, pnm.GetAlbedoTexture(albedoRes)); 
                    }
                }
				if (!customUL && _terrain.topNeighbor.leftNeighbor != null)
				{                        
				    if (hasHeight)
				    {
				        mpb.SetTexture(_TerrainHeightUL, _terrain.topNeighbor.leftNeighbor.terrainData.heightmapTexture);
				    }
				    
				    if (hasNormal)
				    {
				        mpb.SetTexture(_TerrainNormalUL, _terrain.topNeighbor.leftNeighbor.normalmapTexture);
				    }
				    
				    if (hasAlbedo)
				    {
				        var pnm = _terrain.topNeighbor.leftNeighbor.GetComponent<TerrainFoliageProvider>();
				        if (pnm)
				        {
				            mpb.SetTexture(_TerrainAlbedoUL, pnm.GetAlbedoTexture(albedoRes)); 
				        }
				    }
				}
				if (!customUR && _terrain.topNeighbor.rightNeighbor != null)
				{                        
				    if (hasHeight)
				    {
				        mpb.SetTexture(_TerrainHeightUR, _terrain.topNeighbor.rightNeighbor.terrainData.heightmapTexture);
				    }
				    
				    if (hasNormal)
				    {
				        mpb.SetTexture(_TerrainNormalUR, _terrain.topNeighbor.rightNeighbor.normalmapTexture);
				    }
				    
				    if (hasAlbedo)
				    {
				        var pnm = _terrain.topNeighbor.rightNeighbor.GetComponent<TerrainFoliageProvider>();
				        if (pnm)
				        {
				            mpb.SetTexture(_TerrainAlbedoUR, pnm.GetAlbedoTexture(albedoRes)); 
				        }
				    }
				}
            }   
            if (_terrain.bottomNeighbor != null)
            {
                if (hasHeight)
                {
                    mpb.SetTexture(_TerrainHeightB, _terrain.bottomNeighbor.terrainData.heightmapTexture);
                }
                if (hasNormal)
                {
                    mpb.SetTexture(_TerrainNormalB, _terrain.bottomNeighbor.normalmapTexture);
                }
                
                if (hasAlbedo)
                {
                    var pnm = _terrain.bottomNeighbor.GetComponent<TerrainFoliageProvider>();
                    if (pnm)
                    {
                        mpb.SetTexture(_TerrainAlbedoB, pnm.GetAlbedoTexture(albedoRes)); 
                    }

                }
                
				if (!customDL && _terrain.bottomNeighbor.leftNeighbor != null)
				{                        
				    if (hasHeight)
				    {
				        mpb.SetTexture(_TerrainHeightBL, _terrain.bottomNeighbor.leftNeighbor.terrainData.heightmapTexture);
				    }
				    
				    if (hasNormal)
				    {
				        mpb.SetTexture(_TerrainNormalBL, _terrain.bottomNeighbor.leftNeighbor.normalmapTexture);
				    }
				    
				    if (hasAlbedo)
				    {
				        var pnm = _terrain.bottomNeighbor.leftNeighbor.GetComponent<TerrainFoliageProvider>();
				        if (pnm)
				        {
				            mpb.SetTexture(_TerrainAlbedoBL, pnm.GetAlbedoTexture(albedoRes)); 
				        }
				    }
				}
				if (!customDR && _terrain.bottomNeighbor.rightNeighbor != null)
				{                        
				    if (hasHeight)
				    {
				        mpb.SetTexture(_TerrainHeightBR, _terrain.bottomNeighbor.rightNeighbor.terrainData.heightmapTexture);
				    }
				    
				    if (hasNormal)
				    {
				        mpb.SetTexture(_TerrainNormalBR, _terrain.bottomNeighbor.rightNeighbor.normalmapTexture);
				    }
				    
				    if (hasAlbedo)
				    {
				        var pnm = _terrain.bottomNeighbor.rightNeighbor.GetComponent<TerrainFoliageProvider>();
				        if (pnm)
				        {
				            mpb.SetTexture(_TerrainAlbedoBR, pnm.GetAlbedoTexture(albedoRes)); 
				        }
				    }
				}
            }

            if (materialOptions.extraTextureOptions != null)
            {
                foreach (var texExtra in materialOptions.extraTextureOptions)
                {
                    if (texExtra.config == null)
                        continue;
                    mpb.SetFloat(texExtra.config.ActiveProperty, 1.0f);
                    var tex = texExtra.FindExtraTexture(_terrain);
                    if (tex != null)
                    {
                        mpb.SetTexture(texExtra.config.PropertyC, tex);
                    }

                    if (_terrain.leftNeighbor != null)
                    {
                        materialOptions.SetNeighborProperty(_terrain.leftNeighbor, texExtra.config, mpb, texExtra.config.PropertyL);
                        if (_terrain.leftNeighbor.topNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.leftNeighbor.topNeighbor, texExtra.config, mpb, texExtra.config.PropertyUL);
                        }

                        if (_terrain.leftNeighbor.bottomNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.leftNeighbor.bottomNeighbor, texExtra.config, mpb, texExtra.config.PropertyBL);
                        }
                    }
                    if (_terrain.rightNeighbor != null)
                    {
                        materialOptions.SetNeighborProperty(_terrain.rightNeighbor, texExtra.config, mpb, texExtra.config.PropertyR);
                        if (_terrain.rightNeighbor.topNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.rightNeighbor.topNeighbor, texExtra.config, mpb, texExtra.config.PropertyUR);
                        }

                        if (_terrain.rightNeighbor.bottomNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.rightNeighbor.bottomNeighbor, texExtra.config, mpb, texExtra.config.PropertyBR);
                        }
                    }
                    if (_terrain.topNeighbor != null)
                    {
                        materialOptions.SetNeighborProperty(_terrain.topNeighbor, texExtra.config, mpb, texExtra.config.PropertyU);
                        if (customUL == false && _terrain.topNeighbor.leftNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.topNeighbor.leftNeighbor, texExtra.config, mpb, texExtra.config.PropertyUL);
                        }
                        if (customUR == false && _terrain.topNeighbor.rightNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.topNeighbor.rightNeighbor, texExtra.config, mpb, texExtra.config.PropertyUR);
                        }
                    }
                    if (_terrain.bottomNeighbor != null)
                    {
                        materialOptions.SetNeighborProperty(_terrain.bottomNeighbor, texExtra.config, mpb, texExtra.config.PropertyB);
                        if (customDL == false && _terrain.bottomNeighbor.leftNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.bottomNeighbor.leftNeighbor, texExtra.config, mpb, texExtra.config.PropertyBL);
                        }
                        if (customDR == false && _terrain.bottomNeighbor.rightNeighbor != null)
                        {
                            materialOptions.SetNeighborProperty(_terrain.bottomNeighbor.rightNeighbor, texExtra.config, mpb, texExtra.config.PropertyBR);
                        }
                    }
                }
            }

            materialOptions.extraDataOptions?.ProcessConfigForMaterialPropertyBlock(mpb, _terrain, customUL, customUR, customDL, customDR);

            return mpb;
        }
    }
}
