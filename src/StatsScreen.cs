/*
 * Builds one StatBar per region when first enabled, fills each bar from live entry counts in
 * AppManager relative to a fixed population table, and stars the region with the highest value.
 * The bars and totals are created only while their dictionaries are empty, so later enables leave
 * existing bars unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

public class StatsScreen : MonoBehaviour
{

    public StatBar prefab = null;
    public RectTransform barsContainer = null;

    public  Dictionary<string, StatBar> regionBars = new Dictionary<string, StatBar>();

    Dictionary<string, int> totalPopulationByRegion = new Dictionary<string, int>();

    private void OnEnable()
    {
        UpdateBars();
    }

    void InitTotals()
    {
        // Fills the table only once per instance; region names from AppManager must match these
        // keys.
        if(totalPopulationByRegion.Count == 0)
        {
            totalPopulationByRegion = new Dictionary<string, int>()
            {
                { "Açores", 247000 },
                { "Aveiro", 735000 },
                { "Beja", 152000 },
                { "Braga", 848000 },
                { "Bragança", 136000 },
                { "Castelo Branco", 225000 },
                { "Coimbra", 429000 },
                { "Évora", 168000 },
                { "Faro", 434000 },
                { "Guarda", 168000 },
                { "Leiria", 470000 },
                { "Lisboa", 2244000 },
                { "Madeira", 261000 },
                { "Portalegre", 111000 },
                { "Porto", 2027000 },
                { "Santarém", 465000 },
                { "Setúbal", 866000 },
                { "Viana do Castelo", 250000 },
                { "Vila Real", 213000 },
                { "Viseu", 391000 }
            };
        }
    }

    public void UpdateBars()
    {
        InitTotals();

        var allRegionNames = AppManager.instance.GetAllRegionNames();

        if(regionBars.Count == 0)
        {
            regionBars.Clear();
            for (int i = 0; i < allRegionNames.Count; i++)
            {
                var region = allRegionNames[i];
                StatBar bar = Instantiate(prefab, barsContainer);
                bar.regionLabel.text = region;
                // Add throws on a duplicate region name, so names must be unique.
                regionBars.Add(region, bar);
            }


            int maxValue = 0;
            int maxValueIndex = -1;
            for (int i = 0; i < regionBars.Count; i++)
            {
                var region = allRegionNames[i];

                var regionBar = regionBars[region];
                

                if (AppManager.instance.allRegionsLiveStats.ContainsKey(region))
                {
                    var regionStats = AppManager.instance.allRegionsLiveStats[region];

                    {
                        // Entries are read as a boxed long before flooring to an int.
                        int value = GetPercentageForRegion(allRegionNames[i], Mathf.FloorToInt((long)regionStats["entries"]));

                        regionBar.barFill.fillAmount = value / 100f;

                        // Strict comparison keeps the earliest region on ties; regions without
                        // stats are logged and left out, and if none has stats the index stays -1
                        // and no bar gets a star.
                        if (value > maxValue)
                        {
                            maxValue = value;
                            maxValueIndex = i;
                        }
                    }
                }
                else
                {
                    Debug.Log("Error with key: " + region);
                }
            }
            for (int i = 0; i < regionBars.Count; i++)
            {
                var region = allRegionNames[i];
                regionBars[region].SetStar(i == maxValueIndex);
            }
        }
    }


    public int GetPercentageForRegion(string region, int value)
    {
        Debug.Log("region " + region + " has: " + value);
        // Entries per thousand residents, floored and clamped to 3..100: 22,440 entries for Lisboa
        // give 10, a fill of 0.10, while 4,488 give 2, raised to 3.
        return Mathf.Clamp(Mathf.FloorToInt(((float)value) / totalPopulationByRegion[region] * 1000), 3, 100);
    }

}
