/*
 * Picks an icon for a device category name in a one-way WPF binding. The string is matched exactly
 * and case-sensitively against known names. Several spellings of the same device share one entry
 * in ImageResources. Input that is not a string, or any name not listed, yields
 * DependencyProperty.UnsetValue, so the binding uses its fallback instead of a broken image.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;

namespace DallaVel
{
    class CategoryToImageConverter : IValueConverter
    {
        /// <summary>
        /// Must be set before the first conversion; a key that is missing or holds something other
        /// than a BitmapImage makes "as" return null.
        /// </summary>
        public ResourceDictionary ImageResources { set; get; }
        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {

            string categoryName = value as string;
            if (categoryName == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // No trimming or case folding is done, so "0.014\" wire" with a lower-case w falls to
            // the default.
            switch (categoryName)
            {


                
                // Wires of both diameters and all their spellings share a single image.
                case "0.014\" Wire":
                case "0.035\" Wire":
                case ".014 Guide wire":
                case "0.014\" Guide Wire":
                case "Standard Guide Wire":
                case "Stiff .035\" Guide Wire":
                    return ImageResources["wire_45"] as BitmapImage;
                case "0.014\" Balloon":
                case "cello_balloon_catheter_8F":
                case "Dilatation Catheter":
                case "stent_or_balloon_014to018":
                    return ImageResources["balloon"] as BitmapImage;
                case "Balloon Guiding Catheter":
                    return ImageResources["bgc"] as BitmapImage;
                case "Intracranial stent":
                case "0.014\" Stent":
                    return ImageResources["stent_balloon_expanded"] as BitmapImage;
                case "Pacing Catheter":
                    return ImageResources["pacing_catheter_straight"] as BitmapImage;
                case "6F Guide Catheter":
                    return ImageResources["catheter_headhunter"] as BitmapImage;
                case "6F Sheath":
                case "4F Diagnostic Catheter":
                case "4F Aspiration Catheter":
                case "021\" Micro Catheter":
                case ".021\" Micro Catheter":
                case "027\" Micro Catheter":
                case ".027\" Micro Catheter":
                case "3F Micro Catheter":
                case "5F Flush Catheter":
                case "5F Aspiration Catheter":
                case "6F Long Sheath":
                case "7F Guiding Catheter":
                case "guiding_catheter_6to8F":
                case "guiding_catheter_6to9F":
                case "diagnostic_catheter_4to6F":
                case "micro_cathteter":
                    // Sheaths, diagnostic, aspiration, flush, guiding and micro catheters all
                    // share the straight catheter image.
                    return ImageResources["catheter_straight"] as BitmapImage;
                case "REBOA Balloon":
                    return ImageResources["balloon_er_reboa"] as BitmapImage;
                case "0.18\" coil" :
                    return ImageResources["coil"] as BitmapImage;
                // "none" has an image of its own, which is not the same as the unset result for
                // unknown names.
                case "none" :
                    return ImageResources["none"] as BitmapImage;
                default:
                    {
                        return DependencyProperty.UnsetValue;
                    }

            }
        }

        /// <summary>
        /// Returns null because the binding only goes from name to image.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
