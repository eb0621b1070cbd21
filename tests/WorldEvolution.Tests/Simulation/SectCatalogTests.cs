/*
 * Checks the sect catalogs that convert enum values to display names and back. Each catalog's name
 * table must cover every enum member, undefined cast values are refused, and TryParse accepts
 * either the enum identifier or the display label. Free-text legacy fields are mapped onto enum
 * values. The technique catalog is treated as a grade range from 0 to 4 whose growth multiplier
 * rises with each grade.
 */
using Xunit;
using WorldEvolution.Shared;

namespace WorldEvolution.Tests.Simulation;

public class SectCatalogTests
{
    [Fact]
    public void PathCatalogParsesBothNamesAndRefusesUndefinedValues()
    {
        Assert.Equal(Enum.GetValues<SectPath>().Length, SectPathCatalog.Names.Length);
        Assert.False(SectPathCatalog.IsValid((SectPath)2));
        Assert.True(SectPathCatalog.TryParse("Demonic", out var byEnumName) && byEnumName == SectPath.Demonic);
        Assert.True(SectPathCatalog.TryParse(SectPathCatalog.Name(SectPath.Demonic), out var byLabel) && byLabel == SectPath.Demonic);
        Assert.False(SectPathCatalog.TryParse("2", out _));
        // Null input is expected to yield false rather than throw.
        Assert.False(SectPathCatalog.TryParse(null!, out _));
        // Two legacy religion texts are expected to map to Demonic and Immortal respectively.
        Assert.Equal(SectPath.Demonic, SectPathCatalog.FromLegacyReligion("魔门传承"));
        Assert.Equal(SectPath.Immortal, SectPathCatalog.FromLegacyReligion("祖灵信仰"));
    }

    [Fact]
    public void DispositionCatalogParsesBothNamesAndMapsLegacyStyles()
    {
        Assert.Equal(Enum.GetValues<SectDisposition>().Length, SectDispositionCatalog.Names.Length);
        Assert.False(SectDispositionCatalog.IsValid((SectDisposition)(-1)));
        Assert.True(SectDispositionCatalog.TryParse("Scholarly", out var byEnumName) && byEnumName == SectDisposition.Scholarly);
        Assert.True(SectDispositionCatalog.TryParse(SectDispositionCatalog.Name(SectDisposition.Diplomatic), out var byLabel)
            && byLabel == SectDisposition.Diplomatic);
        Assert.False(SectDispositionCatalog.TryParse("Aggressive", out _));
        Assert.Equal(SectDisposition.Expansionist, SectDispositionCatalog.FromLegacyStyle("好战，四处征伐"));
        // An unrelated style text is expected to come out as Balanced.
        Assert.Equal(SectDisposition.Balanced, SectDispositionCatalog.FromLegacyStyle("河谷"));
    }

    [Fact]
    public void TechniqueCatalogKeepsGradesZeroToFourAndNoTechniqueAtOne()
    {
        Assert.False(SectTechniqueCatalog.IsValid(-1));
        Assert.False(SectTechniqueCatalog.IsValid(5));
        // Grade -1 stands for having no technique and keeps growth at 1.0. Because the loop
        // compares each grade with the one below it, grade 0 must already exceed 1.0.
        Assert.Equal(1.0, SectTechniqueCatalog.GrowthMultiplier(-1));
        for (int grade = 0; grade <= 4; grade++)
        {
            Assert.True(SectTechniqueCatalog.IsValid(grade));
            Assert.True(SectTechniqueCatalog.GrowthMultiplier(grade) > SectTechniqueCatalog.GrowthMultiplier(grade - 1));
        }
        // All five grades from 0 to 4 must have distinct names.
        Assert.Equal(5, Enumerable.Range(0, 5).Select(SectTechniqueCatalog.GradeName).Distinct().Count());
        // Innovation starts at realm 2 (CultivationEngine.Techniques) and may never pass the top grade.
        Assert.True(SectTechniqueCatalog.InnovationGradeLimit(2) >= 1);
        // At the top realm the innovation limit must equal the highest grade, 4, exactly.
        Assert.Equal(4, SectTechniqueCatalog.InnovationGradeLimit(CultivationRealmCatalog.MaxRealm));
    }
}
