/*
 * Supplies fixed read-only text for an About screen: product, vendor, legal notice and support
 * contact details.
 */
using CertVault.Ui.Services;

namespace CertVault.Ui.ViewModels;

public class AboutViewModel
{
    public string ProductName { get; } = "Quaneren CertVault";
    /// <summary>
    /// Version is the only value read from elsewhere, once when the instance is built; every other
    /// property is a literal, and none can change after construction.
    /// </summary>
    public string Version { get; } = AppInfo.Version;
    public string CompanyName { get; } = "Quaneren Technologies";
    public string OwnershipLine { get; } = "This utility is proprietary software of Quaneren Technologies.";
    public string DevelopmentLine { get; } = "Designed and developed by Quaneren Technologies.";
    public string Copyright { get; } = "Copyright (c) 2026 Quaneren Technologies. All rights reserved.";
    public string SupportTitle { get; } = "Support and Contact";
    public string ContactUrl { get; } = "https://vendor.example/contact-us/";
    public string SupportEmail { get; } = "info@vendor.example";
    public string SupportPhone { get; } = "5550100000";
}
