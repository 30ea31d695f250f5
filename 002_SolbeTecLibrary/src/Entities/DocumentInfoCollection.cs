/*
 * Observable list of documents that turns its documents' encryption and signature states into a
 * 0–100 Progress value. InsertItem and SetItem attach item_PropertyChanged to the incoming
 * document, and RemoveItem, SetItem and ClearItems detach it from the outgoing one.
 * item_PropertyChanged recomputes Progress over all documents whenever a status property changes.
 * AddRange appends a batch and announces it with a single Add notification rather than one per
 * item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Cryptography;

namespace SolbeTec.Library.Entities
{
    #region DocumentInfoCollection


    public class DocumentInfoCollection : ObservableCollection<DocumentInfo>
    {
        private int _progress;

        public int Progress
        {
            get => _progress;
            // The setter raises PropertyChanged on every assignment, even when the value is
            // unchanged. Only this class and subclasses can set it.
            protected set
            {
                _progress = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Progress)));
            }
        }

        public void AddRange(IEnumerable<DocumentInfo> collection)
        {
            // While blocked, a CollectionChanged handler that tries to modify this collection
            // during the notification gets InvalidOperationException if more than one handler is
            // attached.
            using (BlockReentrancy())
            {
                // Count is read before appending so the Add event reports where the new block
                // starts; for example, 3 existing items plus 2 new ones give index 3.
                int index = Count;
                // ToList enumerates the source once, and the same list is both appended and passed
                // to the event.
                var items = collection.ToList();

                (Items as List<DocumentInfo>)?.AddRange(items);

                // "Count" and "Item[]" are the property names ObservableCollection itself raises,
                // so bindings refresh as they would for an ordinary Add.
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, index));
            }
        }

        #region Save Deletion

        protected override void ClearItems()
        {
            // Handlers are detached before base.ClearItems, while Items still lists every
            // document.
            foreach (var item in Items)
            {
                item.PropertyChanged -= item_PropertyChanged;
            }
            base.ClearItems();
        }

        protected override void InsertItem(int index, DocumentInfo item)
        {
            item.PropertyChanged += item_PropertyChanged;
            base.InsertItem(index, item);
        }
        protected override void RemoveItem(int index)
        {
            // Detach before removal, while Items[index] still refers to the outgoing document.
            Items[index].PropertyChanged -= item_PropertyChanged;
            base.RemoveItem(index);
        }
        protected override void SetItem(int index, DocumentInfo item)
        {
            Items[index].PropertyChanged -= item_PropertyChanged;
            item.PropertyChanged += item_PropertyChanged;
            base.SetItem(index, item);
        }

        #endregion Save Deletion

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only status changes affect progress; changes to file paths or recipients are
            // ignored.
            if(e.PropertyName.Equals(nameof(DocumentInfo.EncryptedState)) || e.PropertyName.Equals(nameof(DocumentInfo.SignedState)))
            {
                var progress = 0.0;
                // Each document contributes two equal steps, one for encryption and one for
                // signature. With 2 documents each step is 25: one Decrypted+Verified and one
                // Unencrypted+VerifyFailed give 75.
                var value = (100.0 / (Items.Count * 2));
                for (var i = 0; i < Items.Count; i++)
                {
                    var tenderDocument = Items[i];
                    switch (tenderDocument.EncryptedState)
                    {
                        case EncryptionStatus.Decrypted:
                        case EncryptionStatus.Unencrypted:
                            // Unencrypted counts as done, so never-encrypted documents can reach 100.
                            progress += value;
                            break;
                        case EncryptionStatus.Unknown: break;
                        case EncryptionStatus.DecryptFailed: break;
                    }
                    switch (tenderDocument.SignedState)
                    {
                        case SignatureStatus.Verified:
                        case SignatureStatus.Unsigned:
                            progress += value;
                            break;
                        case SignatureStatus.Unknown: break;
                        case SignatureStatus.VerifyFailed: break;
                    }
                    // Progress is assigned inside the loop, so listeners see the running sums
                    // before the final total. Math.Round rounds halves to even: with 4 documents
                    // one step is 12.5, which reports 12.
                    Progress = (int)Math.Round(progress);
                }
            }
        }
    }


    #endregion DocumentInfoCollection
}
