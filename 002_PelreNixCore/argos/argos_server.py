"""PelreNix's local Argos EN->TR line server.

Each line on standard input is a JSON object {"text": ...}; each answer is one JSON line on
standard output, {"text": ...} or {"error": ...}. The first argument is the folder of the bundled
site packages. The en->tr model is read from the packages folder beside this script.
"""
import json
import os
import sys

if len(sys.argv) > 1:
    sys.path.insert(0, sys.argv[1])
os.environ["ARGOS_PACKAGES_DIR"] = os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages")

import argostranslate.translate  # noqa: E402  (the module path is set just above)

for line in sys.stdin:
    try:
        answer = {"text": argostranslate.translate.translate(json.loads(line)["text"], "en", "tr")}
    except Exception as error:  # one bad line must not end the server
        answer = {"error": str(error)}
    sys.stdout.write(json.dumps(answer) + "\n")
    sys.stdout.flush()
