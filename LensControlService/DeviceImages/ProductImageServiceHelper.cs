using System;
using LensControlService.DeviceImages.Data;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.DeviceImages;

/// <summary>
/// Helper class for processing images
/// </summary>
public static class ProductImageServiceHelper
{
    /// Eg. FRONT, TOP, etc
    private const string DEVICE_SETTING_TAG_KEY_FORM_FACTOR = "FORM_FACTOR";

    /// Eg. GREEN,BLACK,CARBON, GREY etc
    private const string DEVICE_SETTING_TAG_KEY_COLOR = "COLOR";

    /// Eg. HIGHEST_PRIORITY, no form factor association, just get the that image
    private const string DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY = "HIGHEST_PRIORITY";

    /// Tag to take image processing priority over others
    private const string PRIORITY = "priority";

    /// <summary>
    /// color-pair map ordered by priority
    /// </summary>
    private static IDictionary<string, string[]> ColorPair
    {
        // A new dictionary is built on every access, so callers can't alter the shared colour
        // table.
        get
        {
            var colorBlockDictionary = new Dictionary<string, string[]>();
            // Each list is tried in order, and the first colour with any matching picture wins.
            // Grey has no grey entry, so it only ever matches silver, then black.
            colorBlockDictionary.Add("grey", ["silver", "black"]);
            colorBlockDictionary.Add("carbon", ["carbon", "black"]);
            colorBlockDictionary.Add("black", ["black", "carbon"]);
            colorBlockDictionary.Add("silver", ["grey"]);
            colorBlockDictionary.Add("white", ["white"]);
            colorBlockDictionary.Add("red", ["red"]);
            colorBlockDictionary.Add("green", ["green", "black"]);
            return colorBlockDictionary;
        }
    }

    /// <summary>
    /// The pictures tagged with the device's ear cushion type if there are any, else all of them,
    /// chosen by colour and form factor.
    /// </summary>
    public static IEnumerable<ProductImageData> GetImagesWithTags(ProductImageParam param)
    {
        var productImages = param.ProductImages;
        // The enum names upper-cased are the tag values: NONE, ONEAR, OVEREAR.
        var cushion = param.EarCushionType?.ToString().ToUpperInvariant();
        var cushionEdges = productImages?.Edges
            .Where(edge => edge.Node.Tags?.Any(tag => tag.Key == EarCushionTypeExtensions.TAG_KEY_EAR_CUSHION_TYPE && tag.Value == cushion) == true)
            .ToList();

        if (cushionEdges is { Count: > 0 })
        {
            productImages = productImages! with { Edges = cushionEdges };
        }

        return GetImagesWithTags(productImages, ColorExtensions.ToColorString(param.ColorCode));
    }

    public static IEnumerable<ProductImageData> GetImagesWithTags(ProductImages productImages,
                                                                  string colorCode = null)
    {
        var deviceProductImageMap = new Dictionary<string, string>();

        // Returns early so the sort and the first-picture fallback below never touch a null or
        // empty list.
        if (productImages?.Edges == null || productImages.Edges.Count == 0)
        {
            //No device images were found from the API
            return [];
        }

        var prioritySortedImageEdges = productImages.Edges.ToList();
        // List.Sort isn't stable, so pictures with equal priority may come out in any order. Lower
        // numbers sort first, and a missing priority counts as 0.
        prioritySortedImageEdges.Sort(SortProductImagesByPriority);

        // At this stage, this list contains only the prioritised list of images
        var sortedImageEdges = new List<ProductImageEdge>(prioritySortedImageEdges.Count);

        //If there is a colorCode specified, check if their are images with the matching color, if found this should be prioritised
        //Eg. if the ordered color pair is "black", "carbon", if we found image with color carbon, prioritise them if there are not any images with different color
        if (!string.IsNullOrWhiteSpace(colorCode) && ColorPair.TryGetValue(colorCode.ToLower(), out var colorPairs))
        {
            foreach (var color in colorPairs)
            {
                //Get the images of all the colors, which satisfies the order of the colors
                sortedImageEdges = prioritySortedImageEdges.Where(edge =>
                                                {
                                                    var tags = edge.Node.Tags;
                                                    if (tags == null) return false;

                                                    return tags.Any(tag => tag.Key == DEVICE_SETTING_TAG_KEY_COLOR && tag.Value == color);
                                                })
                                                .ToList(); //This results in an ordered list of images for the colors based on the color order

                //Use the first color that produced images, to prioritise the images of the color over the rest
                if (sortedImageEdges.Count > 0) break;
            }
        }
        else
        {
            // Used when no colour code is given or it isn't in the table. If every fallback colour
            // finds nothing, the list stays empty instead, and the first-picture fallback below
            // applies.
            sortedImageEdges = prioritySortedImageEdges;
        }

        //Contains the ordered image list, based on the priority of the image
        //If the same tag appears multiple times, we will take only the higher priority one
        foreach (var edge in sortedImageEdges)
        {
            // Pictures without tags or without a form factor share one key, and only the first one
            // in sorted order is kept.
            if (edge.Node.Tags == null || edge.Node.Tags.Count == 0)
            {
                //if there are no tags specified, there's probably only one image, but let us add it with a different key
                deviceProductImageMap.TryAdd(DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY, edge.Node.Url);
                continue;
            }

            var imageTag = edge.Node.Tags.FirstOrDefault(tag => tag.Key == DEVICE_SETTING_TAG_KEY_FORM_FACTOR)?.Value;

            if (imageTag == null)
            {
                deviceProductImageMap.TryAdd(DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY, edge.Node.Url);
                continue;
            }

            // Upper-casing means "front" and "FRONT" count as the same view, so only the earlier
            // one is kept.
            imageTag = imageTag.ToUpper();

            // Checking first keeps the earliest picture in sorted order for each view, so later
            // duplicates are dropped.
            if (!deviceProductImageMap.ContainsKey(imageTag))
                deviceProductImageMap[imageTag] = edge.Node.Url;
        }

        // if no metadata i.e no tags specified, then serialize the first found image and return it
        if (deviceProductImageMap.Count == 0)
        {
            // Uses the original, unsorted first picture. Its Url may be null when that picture has
            // none.
            deviceProductImageMap[DEVICE_SETTING_FORM_FACTOR_HIGHEST_PRIORITY] = productImages
                                                                                .Edges
                                                                                .FirstOrDefault()
                                                                                ?.Node.Url;
        }

        // The order of the output isn't guaranteed to follow priority, since it comes from
        // dictionary enumeration.
        return deviceProductImageMap.Select(i => new ProductImageData
        {
            Key = i.Key,
            Url = i.Value
        }).ToArray();
    }

    /// <summary>
    /// Example: priorities "2" and "x" parse to 2 and 0, so this returns 1 and x sorts after y. A
    /// priority that isn't a number counts as 0, the same as a missing one.
    /// </summary>
    private static int SortProductImagesByPriority(ProductImageEdge x, ProductImageEdge y)
    {
        //Left means index 0
        var leftPriorityString = x.Node.Tags?
                                          .FirstOrDefault(tag => tag.Key == PRIORITY)?.Value;

        if (!int.TryParse(leftPriorityString, out var leftPriority))
        {
            //default to 0, as in we don't prioritise this image
            leftPriority = 0;
        }

        var rightPriorityString = y.Node.Tags?
                                           .FirstOrDefault(tag => tag.Key == PRIORITY)?.Value;

        if (!int.TryParse(rightPriorityString, out var rightPriority))
        {
            //default to 0, as in we don't prioritise this image
            rightPriority = 0;
        }

        //When x goes before, the result is -1
        //When x goes after the result is +1
        //When x and y are the same, the result is 0
        return leftPriority.CompareTo(rightPriority);
    }
}
