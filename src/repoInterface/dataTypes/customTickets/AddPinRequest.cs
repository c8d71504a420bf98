using System;
using System.Collections.Generic;

namespace repoInterface.dataTypes.customTickets
{
  /// <summary>
  /// A pin to place in the model, with the callbacks to run when it is selected or unselected.
  /// </summary>
  public class AddPinRequest
  {
    public string pinName { get; set; }

    public List<double> position { get; set; }

    public System.Windows.Media.Color color { get; set; }

    public Action OnElementSelected { get; set; }

    public Action OnElementUnselected { get; set; }
  }
}
