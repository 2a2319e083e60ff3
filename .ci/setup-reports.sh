# Audit PDF checks: pdftotext (poppler-utils) opens the documents the tests fetch.
apt_install poppler-utils
