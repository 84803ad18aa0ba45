/*
 * Exposes a read-only list of swatch colors as an ISwatchColorTable. It forwards count, indexing
 * and enumeration to the stored list reference, so later changes to that list show through.
 */
using System.Collections;
using System.Collections.Generic;
namespace WpfFramework.Controls.Types;

internal class SwatchAdapter : ISwatchColorTable {
  public SwatchAdapter(IReadOnlyList<ISwatchColor> source) {
    source_ = source;
  }

  public int Count => source_.Count;

  public ISwatchColor this[int index] => source_[index];

  public IEnumerator<ISwatchColor> GetEnumerator() {
    return source_.GetEnumerator();
  }

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

  private readonly IReadOnlyList<ISwatchColor> source_;
}
