/*
 * Builds the product options of a command and turns their parsed values into a ProductId.
 * AddStandardOptions adds the product, generation, patch, hotfix, build and bit options together
 * with a validator, and AddComplianceOptions adds customization and the complete flag. Build reads
 * its values from the parse result of a command that received these options.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using ELREVIA.Installer.Models;

namespace ValreFen.CLI;

/// <summary>The options that name a product (--product --generation --patch --hotfix --build --bit, --customization --complete) and the ProductId they give.</summary>
internal sealed class ProductIdBuilder(IServiceProvider services, string commandName)
{
    /// <summary>
    /// Product falls back to ProductId.DefaultProductName when the option is not given, which backs
    /// the null-forgiving read in Build.
    /// </summary>
    private readonly Option<string> _product = new(Constants.ProductOption, () => ProductId.DefaultProductName, Resources.ProductIdBuilder_Description_OptionProduct);
    private readonly Option<string?> _generation = new(Constants.GenerationOption, Resources.ProductIdBuilder_Description_OptionGeneration);
    private readonly Option<int?> _patch = new(Constants.PatchOption, Resources.ProductIdBuilder_Description_OptionPatch);
    private readonly Option<int?> _hotfix = new(Constants.HotfixOption, Resources.ProductIdBuilder_Description_OptionHotfix);
    private readonly Option<int?> _build = new(Constants.BuildOption, Resources.ProductIdBuilder_Description_OptionBuild);
    private readonly Option<int?> _bit = new(Constants.BitOption, Resources.ProductIdBuilder_Description_OptionBit);
    private readonly Option<string?> _customization = new(Constants.CustomizationOption, Resources.ProductIdBuilder_Description_OptionCustomization);

    public Option CompleteOption { get; } = new Option<bool>(Constants.CompleteOption, Resources.ProductIdBuilder_Description_OptionComplete);

    public void AddStandardOptions(Command command)
    {
        foreach (var option in new Option[] { _product, _generation, _patch, _hotfix, _build, _bit })
            command.AddOption(option);
        command.AddValidator(r =>
        {
            // Bit must be absent, 32 or 64. Because && binds tighter than ||, the second test
            // fails a hotfix given without a patch, or a build given without a hotfix; for
            // example, --patch 2 --build 5 is rejected.
            if (r.GetValueForOption(_bit) is not (null or 32 or 64))
                r.ErrorMessage = Resources.FixedCommandLine_errorbit;
            else if (r.GetValueForOption(_hotfix) != null && r.GetValueForOption(_patch) == null || r.GetValueForOption(_build) != null && r.GetValueForOption(_hotfix) == null)
                r.ErrorMessage = $"{commandName}: {Resources.ProductIdBuilder_Description_OptionHotfix} {Resources.ProductIdBuilder_Description_OptionBuild}";
        });
    }

    public void AddComplianceOptions(Command command)
    {
        command.AddOption(_customization);
        command.AddOption(CompleteOption);
    }

    /// <summary>
    /// The version part joins patch, hotfix and build with dots up to the first missing value, so
    /// patch 2, hotfix 1 and no build gives "2.1". Without a patch the version part is null.
    /// </summary>
    public ProductId Build(ParseResult parse) =>
        new(parse.GetValueForOption(_product)!, parse.GetValueForOption(_generation), parse.GetValueForOption(_bit), parse.GetValueForOption(_customization),
            parse.GetValueForOption(_patch) is { } patch
                ? string.Join(".", new int?[] { patch, parse.GetValueForOption(_hotfix), parse.GetValueForOption(_build) }.TakeWhile(p => p != null))
                : null);
}
