using System;
using System.Linq;

namespace cydetra
{
    /// <summary>
    /// Represents a network interface available on a Limelight device
    /// </summary>
    public class LimelightNetworkInterface
    {
        /// <summary>
        /// Gets or sets the network interface name (e.g., "eth0", "usb0", "wlan0")
        /// </summary>
        public string Name { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the IP address assigned to this interface
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the network mask for this interface
        /// </summary>
        public string Netmask { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the broadcast address for this interface
        /// </summary>
        public string Broadcast { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets a value indicating whether this is the interface from which the device responded
        /// </summary>
        public bool IsResponseInterface { get; set; }
        
        /// <summary>
        /// Gets the display color for this interface based on whether it's a response interface
        /// </summary>
        public string StatusBackgroundColor => IsResponseInterface ? "#FF2D4A2D" : "Transparent";
        
        /// <summary>
        /// Gets the display text for this interface
        /// </summary>
        public string DisplayText => IsResponseInterface 
            ? $"● {Name}: {IpAddress} (active)" 
            : $"○ {Name}: {IpAddress}";
    }
    
    /// <summary>
    /// Represents a Limelight device on the network
    /// </summary>
    public class LimelightDevice
    {
        /// <summary>
        /// Gets or sets the IP address of the Limelight device
        /// </summary>
        public string? IpAddress { get; set; }
        
        /// <summary>
        /// Gets or sets the version of the Limelight device (1 or 2)
        /// </summary>
        public int Version { get; set; } = 1;
        
        /// <summary>
        /// Gets or sets the hostname of the Limelight device
        /// </summary>
        public string? Hostname { get; set; }
        
        /// <summary>
        /// Gets or sets the list of network interfaces on this device
        /// </summary>
        public System.Collections.Generic.List<LimelightNetworkInterface> NetworkInterfaces { get; set; } = new();
        
        /// <summary>
        /// Gets or sets the IP address that the device responded from (primary IP used for communication)
        /// </summary>
        public string? ResponseIpAddress { get; set; }

        /// <summary>
        /// Gets a value indicating whether this device is a v1 Limelight (cannot be renamed)
        /// </summary>
        public bool IsV1Device => Version == 1;
        
        /// <summary>
        /// Gets a value indicating whether this device has any network interfaces listed
        /// </summary>
        public bool HasNetworkInterfaces => NetworkInterfaces.Any();
        
        /// <summary>
        /// Gets network interfaces for display, organized to show response interface status
        /// </summary>
        public System.Collections.Generic.List<LimelightNetworkInterface> DisplayInterfaces
        {
            get
            {
                // Version 1 always gets a single synthesized entry, even when interfaces are
                // listed. A device of any version with no interfaces gets the same. The entry is
                // built fresh on each call, named "primary", takes IpAddress or "Unknown", and is
                // always marked active.
                if (Version == 1 || !NetworkInterfaces.Any())
                {
                    return new System.Collections.Generic.List<LimelightNetworkInterface> 
                    { 
                        new LimelightNetworkInterface 
                        { 
                            Name = "primary", 
                            IpAddress = IpAddress ?? "Unknown",
                            IsResponseInterface = true
                        } 
                    };
                }
                
                // Each call returns a new list, so callers can add or remove entries without
                // changing NetworkInterfaces.
                var interfaces = NetworkInterfaces.ToList();
                
                // Mark which interface the response came from
                foreach (var iface in interfaces)
                {
                    // This sets the flag on the stored interface objects themselves, because
                    // ToList copies only the list. ToString and later readers therefore see the
                    // same marks. Matching uses exact string equality, so a null ResponseIpAddress
                    // marks none and duplicate addresses are all marked.
                    iface.IsResponseInterface = iface.IpAddress == ResponseIpAddress;
                }
                
                return interfaces;
            }
        }

        /// <summary>
        /// Returns the string representation of this LimelightDevice.
        /// </summary>
        /// <returns>A string representation of this LimelightDevice instance.</returns>
        public override string ToString()
        {
            // The asterisk shows IsResponseInterface as last set, for example by reading
            // DisplayInterfaces, and is not computed here. A marked interface named eth0 prints as
            // "eth0:", its address, then "*".
            var interfaceInfo = NetworkInterfaces.Any() 
                ? string.Join(", ", NetworkInterfaces.Select(ni => $"{ni.Name}:{ni.IpAddress}{(ni.IsResponseInterface ? "*" : "")}"))
                : "No interfaces";
            // A default device prints "Limelight Device v1 - Response IP: N/A, Hostname: N/A,
            // Interfaces: [No interfaces]".
            return $"Limelight Device v{Version} - Response IP: {ResponseIpAddress ?? "N/A"}, Hostname: {Hostname ?? "N/A"}, Interfaces: [{interfaceInfo}]";
        }
    }
}
