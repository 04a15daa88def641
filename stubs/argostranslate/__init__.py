"""Stand-in for the argostranslate package, written for PelreNix's tests.

argostranslate, its model and the bundled Python are not served here. This module offers only what
PelreNix.Core's argos/argos_server.py calls, translate.translate(text, from_code, to_code), so the real engine
and script can run with the machine's python3. See translate.py.
"""
