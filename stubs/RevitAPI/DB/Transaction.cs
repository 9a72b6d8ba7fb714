// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Transactions, sub-transactions and groups over the document's undo log; the DocumentChanged event data.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Each kind saves the document's undo mark when it starts and undoes back to it on rollback,
    /// or on disposal while still started (a group only when no transaction is open). A Transaction
    /// holds the document's single ActiveTransaction slot and, on commit, raises DocumentChanged
    /// with copies of the added, modified and deleted ids before clearing them; groups count
    /// themselves in OpenGroups.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        public bool IsValidObject => _document.IsValidObject;
        public string GetName() => _name;
        public void SetName(string name) => _name = name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_name)) throw new InvalidOperationException("The transaction has no name.");
            if (_document.ActiveTransaction != null) throw new InvalidOperationException("Another transaction is already open in the document.");
            _document.ClearChanges();
            _document.ActiveTransaction = this;
            _mark = _document.UndoMark;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Always reports Committed in this stub; Revit's Commit can instead return RolledBack or
        /// Pending when failure handling rejects the changes.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _document.ActiveTransaction = null;
            _status = TransactionStatus.Committed;
            var args = new Events.DocumentChangedEventArgs(_document, _name,
                new List<ElementId>(_document.Added), new List<ElementId>(_document.Modified), new List<ElementId>(_document.Deleted));
            _document.ClearChanges();
            _document.Application.RaiseDocumentChanged(args);
            return _status;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _document.UndoTo(_mark);
            _document.ActiveTransaction = null;
            _document.ClearChanges();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public SubTransaction(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The sub-transaction has already been started.");
            if (_document.ActiveTransaction == null) throw new InvalidOperationException("A sub-transaction needs an open transaction.");
            _mark = _document.UndoMark;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction has not been started.");
            _document.UndoTo(_mark);
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public TransactionGroup(Document document) : this(document, null) { }

        public TransactionGroup(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized) throw new InvalidOperationException("The group has already been started.");
            if (_document.ActiveTransaction != null) throw new InvalidOperationException("A group cannot start while a transaction is open.");
            _mark = _document.UndoMark;
            _document.OpenGroups++;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Same as Commit in this stub; in Revit, Assimilate merges the group's transactions into
        /// one undo entry under the group's name, while Commit keeps them as separate entries.
        /// </summary>
        public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);
        public TransactionStatus Commit() => Close(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started.");
            _document.UndoTo(_mark);
            return Close(TransactionStatus.RolledBack);
        }

        private TransactionStatus Close(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started.");
            if (_document.ActiveTransaction != null) throw new InvalidOperationException("A transaction inside the group is still open.");
            _document.OpenGroups--;
            _document.ClearChanges();
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document.ActiveTransaction == null) RollBack();
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly string _transactionName;
        private readonly ICollection<ElementId> _added;
        private readonly ICollection<ElementId> _modified;
        private readonly ICollection<ElementId> _deleted;

        internal DocumentChangedEventArgs(Document document, string transactionName,
            ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        {
            _document = document;
            _transactionName = transactionName;
            _added = added;
            _modified = modified;
            _deleted = deleted;
        }

        public Document GetDocument() => _document;
        /// <summary>
        /// Always one name in this stub; in Revit the list can hold several, as after an undo or
        /// redo that covers more than one transaction.
        /// </summary>
        public IList<string> GetTransactionNames() => new List<string> { _transactionName };
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }
}
